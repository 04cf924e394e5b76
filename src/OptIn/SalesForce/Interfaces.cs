/*
 * Supplies a service address and token, and turns an opt-in record into UserInformation.
 */
namespace VelmeVex.OptIn.SalesForce
{
    internal interface ISalesForceConfigurationProvider
    {
        string Url { get; }
        string AuthToken { get; }
    }

    internal interface IOptInToUserInformationConverter
    {
        UserInformation convert(IOptIn optIn);
    }
}
