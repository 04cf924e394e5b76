/*
 * Reads and writes settings in the Windows registry through the Microsoft.Win32 API. Session
 * records are copied between a registry key named after the session and a PuttyRegistry object by
 * reflection. Each property accessor is paired with a registry value of the same name. Flags for
 * the EULA, the import and the hot-key state share the one subkey in SolarPuttyRegistryPath, and
 * each getter treats a missing key or value as false. The other helpers list saved session names,
 * register a URL protocol handler and pick a text editor from the user's .txt file association.
 */
using log4net;
using Microsoft.Win32;
using VelmeVex.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VelmeVex.Utilities
{
    class RegistryHelper
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared subkey under HKEY_CURRENT_USER for the application's own flags; the Set methods
        /// create it on first write through CreateSubKey.
        /// </summary>
        private const string SolarPuttyRegistryPath = @"Software\ValteMex\Solar-PuTTY";

        /// <summary>
        /// Public methods whose names contain get_ or an inherited object member name are skipped,
        /// and every remaining method is treated as a setter. The text after its four-character
        /// prefix is the registry value name, so set_X reads value X.
        /// </summary>
        public static PuttyRegistry LoadSession(string sessionid)
        {
            log.DebugFormat("Loading sesion {0}", sessionid);
            PuttyRegistry session = new PuttyRegistry();

            MethodInfo[] methods = session.GetType().GetMethods();
            
            foreach (MethodInfo method in methods)
            {
                if (!method.Name.Contains("get_") && 
                    !method.Name.Contains("ToString") && 
                    !method.Name.Contains("GetHashCode") && 
                    !method.Name.Contains("GetType") && 
                    !method.Name.Contains("Equals"))
                {
                    string key = method.Name.Substring(4); //remove set_ from name
                    // Each property is read in its own try, so one failing value is logged and the
                    // rest still load. If the session key is absent, OpenSubKey returns null and
                    // every property lands in the catch, leaving the object's defaults.
                    try
                    {
                        using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions\" + sessionid, false))
                        {
                            object value = registryKey.GetValue(key);
                            // The registry value is passed converted to the setter's type; a value
                            // that can't convert throws into the catch.
                            object[] objs = { Convert.ChangeType(value, method.GetParameters()[0].ParameterType) };
                            method.Invoke(session, objs);
                        }
                    }
                    catch (Exception){
                        log.Error("Unable to parse " + key + " in " + sessionid);
                    }
                }
            }


            return session;
        }
        /// <summary>
        /// Counterpart of LoadSession: every public method whose name lacks set_ and the object
        /// member names is invoked with no arguments as a getter. Its result is written under the
        /// name after the four-character prefix, and CreateSubKey opens the session key or creates
        /// it, once per property.
        /// </summary>
        internal void SaveSession(string sessionid, PuttyRegistry session)
        {
            log.DebugFormat("Saving sesion {0}", sessionid);
            MethodInfo[] methods = session.GetType().GetMethods();
            foreach (MethodInfo method in methods)
            {
                if (!method.Name.Contains("set_") && 
                    !method.Name.Contains("ToString") &&
                    !method.Name.Contains("GetHashCode") &&
                    !method.Name.Contains("GetType") &&
                    !method.Name.Contains("Equals"))
                {


                    var value = method.Invoke(session, new object[0]);
                    string key = method.Name.Substring(4); //remove get_ from name

                    using (RegistryKey registryKey =
                        Registry.CurrentUser.CreateSubKey(string.Format(@"Software\SimonTatham\PuTTY\Sessions\{0}",
                            sessionid)))
                    {
                        // SetValue picks the registry kind from the runtime type: an int becomes a
                        // DWORD and a string a string value, while types such as bool are stored
                        // as their ToString text.
                        registryKey.SetValue(key, value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns one subkey name per saved session, or an empty sequence through the
        /// null-conditional when the Sessions key is missing. The array is filled before the key is
        /// disposed, so the result stays valid.
        /// </summary>
        public static IEnumerable<String> GetPuttySessions()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions"))
            {
                return registryKey?.GetSubKeyNames() ?? Enumerable.Empty<String>();
            }
        }

        public static bool GetEulaAccepted()
        {
            // A missing key short-circuits to false, and a missing value reaches Convert.ToBoolean
            // as null, which also gives false. SetEulaAccepted stores the text True, which parses
            // back to true.
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(SolarPuttyRegistryPath))
                return (registryKey != null && Convert.ToBoolean(registryKey.GetValue("eula")));
        }

        public static void SetEulaAccepted()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(SolarPuttyRegistryPath))
                registryKey.SetValue("eula", true);
        }

        public static bool GetPuttyImported()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(SolarPuttyRegistryPath))
                return (registryKey != null && Convert.ToBoolean(registryKey.GetValue("puttyimport")));
        }

        public static void SetPuttyImported()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(SolarPuttyRegistryPath))
                registryKey.SetValue("puttyimport", true);
        }

        /// <summary>
        /// Registers protocol as a URL scheme under HKEY_CLASSES_ROOT, but only when no key of that
        /// name exists yet, so an existing registration is left untouched.
        /// </summary>
        private static void SetProtocol(string protocol)
        {
            using (RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(protocol))
            {
                if (registryKey == null)
                {
                    using (RegistryKey registryKeyNew = Registry.ClassesRoot.CreateSubKey(protocol))
                    {
                        String codeBase = Assembly.GetExecutingAssembly().CodeBase.Substring(8);
                        registryKeyNew.SetValue("", "URL: Protocol handled by Solar-PuTTY");
                        registryKeyNew.SetValue("BrowserFlags", 0x08);
                        registryKeyNew.SetValue("CustomUrlApplication", codeBase);
                        registryKeyNew.SetValue("CustomUrlArguments",
                                                "--" + protocol + " \"%1\"");
                        registryKeyNew.SetValue("EditFlags", 0x02);
                        registryKeyNew.SetValue("URL Protocol", "");

                        using (RegistryKey registryKeyDefaultIcon =
                            Registry.ClassesRoot.CreateSubKey(protocol + "\\DefaultIcon"))
                            registryKeyDefaultIcon.SetValue("", codeBase);

                        using (RegistryKey registryKeyShell =
                            Registry.ClassesRoot.CreateSubKey(protocol + @"\shell"))
                        using (RegistryKey registryKeyShellOpen =
                            Registry.ClassesRoot.CreateSubKey(protocol + @"\shell\open"))
                        using (RegistryKey registryKeyShellOpenCommand =
                            Registry.ClassesRoot.CreateSubKey(protocol + @"\shell\open\command"))
                            registryKeyShellOpenCommand.SetValue("", "\"" + codeBase + "\" --" + protocol + " \"%1\"");
                    }
                }
            }
        }

        /// <summary>
        /// Maps the ProgId that the user chose for .txt files to an executable name, with
        /// notepad.exe as the fallback for every unmatched or failing case.
        /// </summary>
        public static string GetDefaultTextEditor()
        {
            try
            {
                using (
                    RegistryKey registryKey =
                        Registry.CurrentUser.OpenSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.txt\UserChoice", false))
                {
                    // When the UserChoice key or its ProgId value is missing, this line throws and
                    // the catch returns notepad.exe.
                    var progId = registryKey.GetValue("ProgId").ToString();

                    if (string.IsNullOrEmpty(progId) || progId == "txtfile")
                    {
                        return @"notepad.exe";
                    }
                    else if (progId == "textfile")
                    {
                        return @"wordpad.exe";
                    }
                    else
                    {
                        // Keeps the text after the last separator, e.g. "Applications\foo.exe"
                        // gives "foo.exe". A ProgId that names no program falls back to notepad.exe.
                        return progId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? System.IO.Path.GetFileName(progId) : @"notepad.exe";
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                log.Error(ex.StackTrace);

                return @"notepad.exe";
            }
        }

        /// <summary>
        /// Follows the same false-on-missing rule as GetEulaAccepted. SetHotKeysDisabled stores the
        /// bool as the text True or False, which Convert.ToBoolean parses back.
        /// </summary>
        public static bool GetHotKeysDisabled()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(SolarPuttyRegistryPath))
                return (registryKey != null && Convert.ToBoolean(registryKey.GetValue("hotKeysDisabled")));
        }

        public static void SetHotKeysDisabled(bool value)
        {
            using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(SolarPuttyRegistryPath))
                registryKey.SetValue("hotKeysDisabled", value);
        }
    }
}
