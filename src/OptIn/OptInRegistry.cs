/*
 * Reads and writes opt-in values in one fixed subkey of the current user's registry hive, opening
 * the key on each call and closing it through using.
 */
using System;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace VelmeVex.OptIn
{
    internal sealed class OptInRegistry : IOptInRegistry
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string solarPuttyOptInRegistryPath = @"Software\ValteMex\Solar-PuTTY\OptIn";

        public bool GetBoolean(string key)
        {
            using (RegistryKey optInRegistry = Registry.CurrentUser.OpenSubKey(solarPuttyOptInRegistryPath, false))
            {
                // A subkey that was never created counts as false, and Convert.ToBoolean also maps
                // an absent value to false.
                if (optInRegistry == null)
                    return false;
                return Convert.ToBoolean(optInRegistry.GetValue(key));
            }
        }

        public string GetString(string key, string defaultValue)
        {
            using (RegistryKey optInRegistry = Registry.CurrentUser.OpenSubKey(solarPuttyOptInRegistryPath, false))
            {
                // The default applies only when the subkey is missing; a missing value inside an
                // existing subkey yields an empty string instead.
                if (optInRegistry == null)
                    return defaultValue;
                return Convert.ToString(optInRegistry.GetValue(key));
            }
        }

        public void Set(string key, object value)
        {
            // CreateSubKey opens the subkey writable, creating it first if needed, so Set works on
            // first use.
            using (RegistryKey optInRegistry = Registry.CurrentUser.CreateSubKey(solarPuttyOptInRegistryPath, true))
            {
                optInRegistry.SetValue(key, value);
            }
        }
    }
}
