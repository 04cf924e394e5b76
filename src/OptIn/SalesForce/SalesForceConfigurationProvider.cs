/*
 * Supplies the submission endpoint and auth token, reading app settings on every access; a missing
 * setting yields null.
 */
using System.Configuration;

namespace VelmeVex.OptIn.SalesForce
{
    internal sealed class SalesForceConfigurationProvider : ISalesForceConfigurationProvider
    {
        public string Url
        {
            get { return ConfigurationManager.AppSettings["SalesForceOptInServiceURL"]; }
        }

        public string AuthToken
        {
            get { return ConfigurationManager.AppSettings["SalesForceOptInAuthToken"]; }
        }
    }
}
