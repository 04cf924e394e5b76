/*
 * Flat record posted as one submission entry; with no serialization attributes, Json.NET writes
 * each property under its own name.
 */
namespace VelmeVex.OptIn.SalesForce
{
    internal sealed class UserInformation
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public bool OptIn { get; set; }
        public string ProgramID { get; set; }
        public string CampaignID { get; set; }
        public string SiteID { get; set; }
        public string TrackingCode { get; set; }
    }
}
