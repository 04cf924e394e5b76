/*
 * Maps an opt-in onto the submission record: only the email comes from the opt-in, name, company,
 * country and phone are fixed placeholders, the opt-in flag is always true, and the four tracking
 * identifiers come from app settings, null when absent.
 */
using System.Configuration;

namespace VelmeVex.OptIn.SalesForce
{
    internal sealed class OptInToUserInformationConverter : IOptInToUserInformationConverter
    {
        public UserInformation convert(IOptIn optIn)
        {
            return new UserInformation
            {
                FirstName = "Unknown",
                LastName = "Unknown",
                Company = "Unknown",
                Country = "US",
                Phone = "",
                OptIn = true,
                ProgramID = ConfigurationManager.AppSettings["OptInDefaultProgramID"],
                CampaignID = ConfigurationManager.AppSettings["OptInDefaultCampaignID"],
                SiteID = ConfigurationManager.AppSettings["OptInDefaultSiteID"],
                TrackingCode = ConfigurationManager.AppSettings["OptInDefaultTrackingCode"],
                Email = optIn.EmailAddress
            };
        }
    }
}
