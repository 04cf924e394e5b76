/*
 * Runs the main window: its tab strip, its menu commands and the saving and loading of the
 * sessions, credentials, auth scripts, groups and tunnels collections. The constructor wires the
 * commands and, unless told not to, calls AutoImportSessions. On a first run or when the data file
 * is missing, that method pulls sessions from the registry, writes them with DoExport and then
 * reads the file back through DoImport. DoImport decrypts and deserializes an ExportModel and
 * merges each collection by Id after SetNoDuplicatedName resolves name clashes, then saves through
 * SaveSessions and rebuilds the jump list. A window message hook switches CanActivate off while
 * the window is being moved or resized.
 */
using ChromeTabs;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelmeVex.Model;
using VelmeVex.Utilities;
using Session = VelmeVex.Model.Session;

namespace VelmeVex.ViewModel
{
    /// <summary>
    /// CanMoveTabs and ShowAddButton hide the base members with their own backing fields, so code
    /// reading them through a MainWindowBase reference sees the base values, not these.
    /// ProcessesIDs instead forwards straight to the base property.
    /// </summary>
    public class MainWindowViewModel : MainWindowBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private bool _canMoveTabs;
        private bool _showAddButton;
        private ImageSource _contextImageSource;

        public new bool CanMoveTabs
        {
            get => _canMoveTabs;
            set
            {
                // Returning early on an equal value skips Set, so assigning the current value
                // raises no change notification.
                if (_canMoveTabs == value)
                    return;

                Set(() => CanMoveTabs, ref _canMoveTabs, value);
            }
        }
        public new bool ShowAddButton
        {
            get => _showAddButton;
            set
            {
                if (_showAddButton == value)
                    return;

                Set(() => ShowAddButton, ref _showAddButton, value);
            }
        }
        public ImageSource ContextImageSource
        {
            get { return _contextImageSource; }
            set
            {
                // The static Equals also treats two nulls as equal, so clearing an already empty
                // image is a no-op.
                if (Equals(_contextImageSource, value))
                    return;

                Set(() => ContextImageSource, ref _contextImageSource, value);
            }
        }
        public WindowStyle WindowStyle { get; set; }
        public RelayCommand OpenNewOverviewTab { get; set; }
        public RelayCommand CreateNewWindow { get; set; }
        public RelayCommand OpenNewSessionTab { get; set; }

        public MainWindowViewModel(MainWindow mainWindow, bool autoImportSession = true) : base(mainWindow)
        {
            log.Debug("ViewModelMainWindow()");

            // The pack URI is built from the running assembly's name, so the embedded menu image
            // resolves whatever the assembly is called.
            ContextImageSource = new BitmapImage(new Uri(@"pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Images/menu-white.png", UriKind.Absolute));

            // Sorting the default view by TabNumber orders the tabs on screen without reordering
            // ItemCollection itself.
            CollectionViewSource.GetDefaultView(ItemCollection).SortDescriptions.Add(new SortDescription("TabNumber", ListSortDirection.Ascending));
            CanMoveTabs = true;
            ShowAddButton = true;

            OpenNewOverviewTab = new RelayCommand(AddOverviewTab);
            CreateNewWindow = new RelayCommand(AddNewWindow);
            OpenNewSessionTab = new RelayCommand(AddNewSessionTab);
            ImportModelCommand = new RelayCommand(OnImportModel);
            ExportModelCommand = new RelayCommand(OnExportModel);
            StartPuttygenCommand = new RelayCommand(OnStartPuttygen);
            OpenSettingsCommand = new RelayCommand(OnOpenSettings);
            HelpCommand = new RelayCommand(OnHelp);
            AboutCommand = new RelayCommand(OnAbout);

            // Passing false builds the window with whatever collections already exist and touches
            // neither the registry nor the data file.
            if (autoImportSession)
            {
                AutoImportSessions();
            }
        }
        public RelayCommand OpenSettingsCommand { get; set; }
        public RelayCommand AboutCommand { get; set; }
        public RelayCommand HelpCommand { get; set; }

        public void OnOpenSettings()
        {
            // Only one settings tab is kept: a second request selects the existing tab instead of
            // adding another.
            if (!SettingsTabExist())
            {
                ItemCollection.Add(CreateSettingsTab());
                // Add appends, so Last is the tab just created.
                SelectedTab = ItemCollection.Last();
            }
            else
            {
                SelectSettingsTab();
            }
        }

        private void OnAbout()
        {
            AboutWindow aboutWindow = new AboutWindow(mainWindowInstance)
            {
                Topmost = true
            };

            // ShowDialog blocks until the About window closes; Topmost keeps it above the main
            // window meanwhile.
            aboutWindow.Focus();
            aboutWindow.ShowDialog();
        }
        private void OnHelp()
        {
            string helpUrl = @"https://docs.example/help/ssh-client";

            // Three checks gate the launch: the string must be a well-formed absolute URI, it must
            // parse, and its scheme must be https; any failure returns silently.
            if (!Uri.IsWellFormedUriString(helpUrl, UriKind.Absolute))
                return;

            Uri uri;
            if (!Uri.TryCreate(helpUrl, UriKind.Absolute, out uri))
                return;

            if (uri.Scheme != Uri.UriSchemeHttps)
                return;

            Process.Start(helpUrl);
        }

        private void OnStartPuttygen()
        {
            try
            {
                // puttygen.exe is looked for in the folder of the running assembly; going through
                // Uri.LocalPath turns that folder into a plain local path before the file name is
                // appended.
                var puttyPath = Assembly.GetExecutingAssembly().Location;
                puttyPath = Path.GetDirectoryName(puttyPath);
                var localDir = new Uri(puttyPath);
                puttyPath = Path.Combine(localDir.LocalPath, "puttygen.exe");

                log.Debug("Starting " + puttyPath);
                Process.Start(puttyPath);
            }
            catch (Exception ex)
            {
                // A missing or unstartable executable is only logged; the user sees no message.
                log.Error($"Unable to start puttygen, {ex}");
            }
        }
        private void AutoImportSessions()
        {
            try
            {
                // ExportedDirectoryPath is the same folder SaveSessions writes to, so this import
                // reads the autosave file.
                ExportedDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValteMex\\FreeTools\\Solar-PuTTY\\");
                string fileName = Path.Combine(ExportedDirectoryPath, "data.dat");

                log.Info("Checking file " + fileName);
                log.Info($"Exists = {File.Exists(fileName)}");
                log.Info($"Putty imported = {RegistryHelper.GetPuttyImported()}");
                // Registry sessions are imported only when the imported flag is unset or the data
                // file is absent; otherwise the method goes straight to reading the file.
                if (!RegistryHelper.GetPuttyImported() || !File.Exists(fileName))
                {
                    log.Info("Enumerating putty registry keys.");
                    foreach (var puttyKey in RegistryHelper.GetPuttySessions())
                    {
                        log.Info("Starting import " + puttyKey);
                        PuttyRegistry putty = RegistryHelper.LoadSession(puttyKey);

                        // Registry entries without a host name are skipped and produce neither a
                        // session nor credentials.
                        if (string.IsNullOrEmpty(putty.HostName)) 
                            continue;

                        // Building the credentials sits outside the inner try, so an exception
                        // here is caught only by the outer handler and ends the whole import.
                        Credentials credentials = new Credentials(putty);
                        try
                        {
                            // A failure building or adding the session is logged at debug level
                            // and that entry alone is skipped.
                            var newSession = new Session(putty, credentials, puttyKey);

                            SetNoDuplicatedName(newSession);
                            Sessions.Add(newSession);

                            SetNoDuplicatedName(credentials);
                            Credentials.Add(credentials);
                        }
                        catch (Exception ex)
                        {
                            log.Debug(ex);
                        }
                    }

                    // The flag is set even when no entry was imported, so the registry is scanned
                    // again later only if the data file goes missing.
                    RegistryHelper.SetPuttyImported();

                    // The export runs only when the registry has sessions; otherwise DoImport
                    // below creates the file itself from the current collections.
                    if (RegistryHelper.GetPuttySessions().Any())
                    {
                        log.Info("Staring export.");
                        DoExport(fileName);
                    }
                }

                log.Info("Starting import");
                // This runs on every start, whether or not the registry was scanned, and reads the
                // file without a password, using the no-key decryption.
                DoImport(fileName);
            }
            catch (Exception)
            {
                // Any failure in the whole sequence is logged at info level and the window opens
                // with whatever the collections hold.
                log.Info("Unable to import sessions");
            }
        }
        /// <summary>
        /// Appends " (n)" to the original name until no other session with a different Id uses it.
        /// Example: with "Web" and "Web (1)" present, a new "Web" tries "Web", then "Web (1)", then
        /// settles on "Web (2)". A session compared against itself, same Id, never counts as a
        /// clash.
        /// </summary>
        private void SetNoDuplicatedName(Session newSession)
        {
            bool done = false;
            var counter = 0;
            var correctedName = newSession.SessionName;

            do
            {
                counter++;
                if (Sessions.FirstOrDefault(s => (s.SessionName == correctedName) && (s.Id != newSession.Id)) != null)
                {
                    correctedName = $"{newSession.SessionName} ({counter})";
                }
                else
                {
                    done = true;
                }
            } while (!done);

            newSession.SessionName = correctedName;
        }
        /// <summary>
        /// Same renaming rule as the Session overload, checked against the Credentials collection
        /// by CredentialsName.
        /// </summary>
        private void SetNoDuplicatedName(Credentials newCredentials)
        {
            bool done = false;
            var counter = 0;
            var correctedName = newCredentials.CredentialsName;

            do
            {
                counter++;
                if (Credentials.FirstOrDefault(s => (s.CredentialsName == correctedName) && (s.Id != newCredentials.Id)) != null)
                {
                    correctedName = $"{newCredentials.CredentialsName} ({counter})";
                }
                else
                {
                    done = true;
                }
            } while (!done);

            newCredentials.CredentialsName = correctedName;
        }
        /// <summary>
        /// Same renaming rule, checked against AuthScripts by Name.
        /// </summary>
        private void SetNoDuplicatedName(AuthenticateScript newScript)
        {
            bool done = false;
            var counter = 0;
            var correctedName = newScript.Name;

            do
            {
                counter++;
                if (AuthScripts.FirstOrDefault(s => (s.Name == correctedName) && (s.Id != newScript.Id)) != null)
                {
                    correctedName = $"{newScript.Name} ({counter})";
                }
                else
                {
                    done = true;
                }
            } while (!done);

            newScript.Name = correctedName;
        }
        /// <summary>
        /// Same renaming rule, checked against Groups by Name.
        /// </summary>
        private void SetNoDuplicatedName(Group newGroup)
        {
            bool done = false;
            var counter = 0;
            var correctedName = newGroup.Name;

            do
            {
                counter++;
                if (Groups.FirstOrDefault(s => (s.Name == correctedName) && (s.Id != newGroup.Id)) != null)
                {
                    correctedName = $"{newGroup.Name} ({counter})";
                }
                else
                {
                    done = true;
                }
            } while (!done);

            newGroup.Name = correctedName;
        }
        /// <summary>
        /// Same renaming rule, checked against Tunnels by Name.
        /// </summary>
        private void SetNoDuplicatedName(Tunnel newTunnel)
        {
            bool done = false;
            var counter = 0;
            var correctedName = newTunnel.Name;

            do
            {
                counter++;
                if (Tunnels.FirstOrDefault(s => (s.Name == correctedName) && (s.Id != newTunnel.Id)) != null)
                {
                    correctedName = $"{newTunnel.Name} ({counter})";
                }
                else
                {
                    done = true;
                }
            } while (!done);

            newTunnel.Name = correctedName;
        }

        public new List<int> ProcessesIDs { get => base.ProcessesIDs; set => base.ProcessesIDs = value; }

        public RelayCommand ImportModelCommand { get; set; }
        /// <summary>
        /// Set by AutoImportSessions; the export and import paths in this class read no value from
        /// it.
        /// </summary>
        private string ExportedDirectoryPath { get; set; }
        private void OnImportModel()
        {
            log.Debug("OnImportModel()");

            // The WinForms dialog is used here; only the OK result continues, and a cancel does
            // nothing.
            var fileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "Files (*.dat)|*.dat",
            };
            var dialogResult = fileDialog.ShowDialog();
            if (dialogResult == System.Windows.Forms.DialogResult.OK)
            {
                PromptDialog pd = new PromptDialog(mainWindowInstance, "Import sessions", "Enter password to decrypt imported data.", "Password", true)
                {
                    Topmost = true
                };
                pd.Focus();

                // CanActivate stays false while the password prompt is open, the same flag the
                // resize hook uses to block clicks on sessions.
                CanActivate = false;
                var result = pd.ShowDialog();
                CanActivate = true;

                if (result == true)
                {
                    try
                    {
                        // Only FileNotFoundException is caught here; the crypto and format errors
                        // are handled inside DoImport, and other exceptions reach the caller.
                        DoImport(fileDialog.FileName, pd.MyPassword.Password);
                    }
                    catch (FileNotFoundException ex)
                    {
                        log.Error(ex);
                        var confirmationDialog = new ConfirmationDialog(mainWindowInstance, $"Imported file '{fileDialog.FileName}' does not exist!")
                        {
                            Topmost = true
                        };
                        confirmationDialog.Focus();
                        confirmationDialog.ShowDialog();
                    }
                }
            }
        }
        /// <summary>
        /// Reads, decrypts and merges a data file. A wrong password re-prompts and calls itself
        /// with one fewer retry, so the default of 4 allows five attempts in all before giving up:
        /// 4, 3, 2, 1, 0.
        /// </summary>
        public void DoImport(string dialogFileName, string password = null, int numberofRetries = 4)
        {
            ExportModel exportedData = null;

            // A missing file is first written from the current collections with the no-key
            // encryption, so the read below has something to open.
            if (!File.Exists(dialogFileName))
            {
                DoExport(dialogFileName);
            }

            using (var fs = new FileStream(dialogFileName, FileMode.Open, FileAccess.Read))
            {
                using (var reader = new StreamReader(fs))
                {
                    #region Deserialization Part 1
                    string toDeserialize = reader.ReadToEnd();
                    try
                    {
                        // A null password selects the no-key overload used for the autosave file;
                        // a non-null one selects the password overload used for user exports.
                        string decryptedData = ((password == null) ? Crypto.Decrypt(toDeserialize) : Crypto.Decrypt(password, toDeserialize));

                        // A null result ends the import silently, with nothing merged or saved.
                        if (decryptedData == null)
                            return;

                        exportedData = JsonConvert.DeserializeObject<ExportModel>(decryptedData);
                    }
                    catch (CryptographicException cryptoEx)
                    {
                        // A message match separates a likely wrong password, logged as info, from
                        // other crypto errors, logged as errors; both then take the same retry
                        // path.
                        if(cryptoEx.Message == "Padding is invalid and cannot be removed.")
                        {
                            log.Info("User entered wrong password for import");
                        }
                        else
                        {
                            log.Error(cryptoEx);
                        }

                        // Closes the stream before the nested prompt and the recursive call, which
                        // opens the same file again.
                        fs.Close();

                        if (numberofRetries > 0)
                        {
                            var pd = new PromptDialog(mainWindowInstance, "Import sessions", "Wrong password! Enter correct password to decrypt imported data.", "Password", true)
                            {
                                Topmost = true
                            };
                            pd.Focus();
                            var result = pd.ShowDialog();

                            // Cancelling the retry prompt abandons the import with nothing merged.
                            if (result == true)
                            {
                                DoImport(dialogFileName, pd.MyPassword.Password, numberofRetries - 1);
                            }
                        }
                        else
                        {
                            // Reached only once the retry count is 0, that is after the fifth
                            // wrong password.
                            var confirmationDialog = new ConfirmationDialog(mainWindowInstance, "Wrong password has been entered 5 times. Import has been unsuccessful!")
                            {
                                Topmost = true
                            };
                            confirmationDialog.Focus();
                            confirmationDialog.ShowDialog();
                        }
                        return;
                    }
                    catch (Exception ex) when (ex is FormatException || ex is JsonException)
                    {
                        log.Error(ex);
                        fs.Close();
                        var confirmationDialog = new ConfirmationDialog(mainWindowInstance, "The file is corrupt and cannot be opened.")
                        {
                            Topmost = true
                        };
                        confirmationDialog.Focus();
                        confirmationDialog.ShowDialog();
                        return;
                    }
                    #endregion
                }
            }

            // exportedData stays null when the JSON deserializes to null; nothing is merged then.
            if (exportedData == null)
                return;

            //Handle / Unpack our objects and update UI if possible
            #region Deserialization Part 3

            if (exportedData.Sessions != null)
            {
                foreach (var importedSession in exportedData.Sessions)
                {
                    // Renaming happens before the Id lookup, so an item that replaces an existing
                    // one keeps the de-duplicated name.
                    SetNoDuplicatedName(importedSession);

                    // Merge rule for every collection below: a new Id is appended, and a known Id
                    // replaces every existing item with that Id in place, so its position is kept.
                    if (Sessions.FirstOrDefault(s => s.Id == importedSession.Id) == null)
                    {
                        Sessions.Add(importedSession);
                    }
                    else
                    {
                        // Walking backward replaces each item with a matching Id, even if
                        // duplicates already exist.
                        for (int i = Sessions.Count - 1; i >= 0; i--)
                        {
                            if (Sessions[i].Id == importedSession.Id)
                            {
                                Sessions[i] = importedSession;
                            }
                        }
                    }
                }
            }

            if (exportedData.Credentials != null)
            {
                foreach (var importedCredentials in exportedData.Credentials)
                {
                    SetNoDuplicatedName(importedCredentials);

                    if (Credentials.FirstOrDefault(c => c.Id == importedCredentials.Id) == null)
                    {
                        Credentials.Add(importedCredentials);
                    }
                    else
                    {
                        for (int i = Credentials.Count - 1; i >= 0; i--)
                        {
                            if (Credentials[i].Id == importedCredentials.Id)
                            {
                                Credentials[i] = importedCredentials;
                            }
                        }
                    }
                }
            }

            if (exportedData.AuthScript != null)
            {
                foreach (var importedScript in exportedData.AuthScript)
                {
                    SetNoDuplicatedName(importedScript);

                    if (AuthScripts.FirstOrDefault(s => s.Id == importedScript.Id) == null)
                    {
                        AuthScripts.Add(importedScript);
                    }
                    else
                    {
                        for (int i = AuthScripts.Count - 1; i >= 0; i--)
                        {
                            if (AuthScripts[i].Id == importedScript.Id)
                            {
                                AuthScripts[i] = importedScript;
                            }
                        }
                    }
                }
            }

            if (exportedData.Groups != null)
            {
                foreach (var importedGroup in exportedData.Groups)
                {
                    SetNoDuplicatedName(importedGroup);

                    if (Groups.FirstOrDefault(s => s.Id == importedGroup.Id) == null)
                    {
                        Groups.Add(importedGroup);
                    }
                    else
                    {
                        for (int i = Groups.Count - 1; i >= 0; i--)
                        {
                            if (Groups[i].Id == importedGroup.Id)
                            {
                                Groups[i] = importedGroup;
                            }
                        }
                    }
                }
            }

            if (exportedData.Tunnels != null)
            {
                foreach (var importedTunnel in exportedData.Tunnels)
                {
                    SetNoDuplicatedName(importedTunnel);

                    if (Tunnels.FirstOrDefault(s => s.Id == importedTunnel.Id) == null)
                    {
                        Tunnels.Add(importedTunnel);
                    }
                    else
                    {
                        for (int i = Tunnels.Count - 1; i >= 0; i--)
                        {
                            if (Tunnels[i].Id == importedTunnel.Id)
                            {
                                Tunnels[i] = importedTunnel;
                            }
                        }
                    }
                }
            }

            // The logs folder from the file overrides the app-wide setting, including when the
            // file holds null.
            if (exportedData.LogsFolderDestination != AppViewModel.Instance.LogsFolderDestination)
            {
                AppViewModel.Instance.LogsFolderDestination = exportedData.LogsFolderDestination;
            }
            #endregion

            log.Debug("export");
            try
            {
                // After any import the merged state is written to the autosave file without a
                // password; a save failure is logged and the import still counts as done.
                SaveSessions();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            // The jump list is rebuilt from the merged sessions.
            JumpListManager.SetNewJumpList(Sessions);
        }

        /// <summary>
        /// Writes the shared collections to the autosave file: a main window as it closes, an
        /// import after its merge.
        /// </summary>
        public void SaveSessions()
        {
            DoExport(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValteMex\\FreeTools\\Solar-PuTTY\\", "data.dat"));
        }

        public RelayCommand ExportModelCommand { get; set; }
        public RelayCommand StartPuttygenCommand { get; set; }
        private void OnExportModel()
        {
            // The password is asked for before the file location; cancelling it ends the export
            // before any dialog or write.
            PromptDialog pd = new PromptDialog(mainWindowInstance, "Export sessions", "Enter password to protect exported data.", "password", true)
            {
                Topmost = true
            };
            pd.Focus();
            var result = pd.ShowDialog();

            if (result != true)
            {
                return;
            }

            log.Debug("OnExportModel()");

            // The overwrite prompt lets the user confirm replacing a file, since DoExport
            // truncates it.
            var fileDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "Files (*.dat)|*.dat",
                CheckFileExists = false,
                AddExtension = true,
                OverwritePrompt = true
            };
            if (System.Windows.Forms.DialogResult.OK == fileDialog.ShowDialog())
            {
                // A false result means DoExport already logged the error; here the user gets a
                // dialog naming the file.
                if (!DoExport(fileDialog.FileName, pd.MyPassword.Password))
                {
                    var confirmationDialog = new ConfirmationDialog(mainWindowInstance, $"Unable to export sessions to '{fileDialog.FileName}'!")
                    {
                        Topmost = true
                    };
                    confirmationDialog.Focus();
                    confirmationDialog.ShowDialog();
                }
            }
        }
        /// <summary>
        /// Writes the current collections as JSON, encrypted with the password or with the no-key
        /// overload when password is null. The directory is created if needed and an existing file
        /// is overwritten. Every error is logged and swallowed; the result tells whether the write
        /// succeeded.
        /// </summary>
        public bool DoExport(string fileName, string password = null)
        {
            try
            {
                // The snapshot is taken first, so the lists written are those present at this
                // moment.
                ExportModel exportList = GenerateExportList();

                var dir = Path.GetDirectoryName(fileName);
                // Creating the folder lets a first save into an empty application data folder
                // succeed.
                if (!Directory.Exists(dir))
                {
                    log.Info("Createing nonexistent directory " + dir);
                    Directory.CreateDirectory(dir);
                }
                
                var toSerialize = JsonConvert.SerializeObject(exportList); //Convert to json
                // Encryption follows the same null-password rule as DoImport, so a file is only
                // readable through the overload it was written with.
                string toCrypt = ((password == null) ? Crypto.Encrypt(toSerialize) : Crypto.Encrypt(password, toSerialize));

                // FileMode.Create truncates an existing file, so a shorter payload leaves no stale
                // bytes.
                using (var fs = new FileStream(fileName, FileMode.Create))
                {
                    using (var writer = new StreamWriter(fs))
                    {
                        writer.Write(toCrypt);
                    }
                }
                return true;
            }
            catch (Exception ex)
            { 
                log.Error($"Unable to export, ex: {ex}");
                return false;
            }
        }

        /// <summary>
        /// ToList copies each collection into a new list, so later edits to the collections do not
        /// change the model being serialized.
        /// </summary>
        private ExportModel GenerateExportList()
        {
            log.Debug("GenerateExportList()");

            return new ExportModel()
            {
                Sessions = Sessions.ToList(),
                Credentials = Credentials.ToList(),
                AuthScript = AuthScripts.ToList(),
                Groups = Groups.ToList(),
                Tunnels = Tunnels.ToList(),
                LogsFolderDestination = AppViewModel.Instance.LogsFolderDestination
            };
        }

        // Settings
        public string CtrlE => App.hotKeys.HotKeysDisabled ? "" : "Ctrl+E";
        /// <summary>
        /// These shortcut labels are empty while hot keys are disabled, so bound menu items show no
        /// gesture text.
        /// </summary>
        public string CtrlT => App.hotKeys.HotKeysDisabled ? "" : "Ctrl+T"; //OverView
        public string CtrlN => App.hotKeys.HotKeysDisabled ? "" : "Ctrl+N";
        public string CtrlS => App.hotKeys.HotKeysDisabled ? "" : "Ctrl+S"; //Sessions
        public string AltF4 => App.hotKeys.HotKeysDisabled ? "" : "Alt+F4";
        
        /// <summary>
        /// Returns silently if there is no window or its handle is not created yet; the hook is
        /// attached only on a later call.
        /// </summary>
        public void RegisterWindowResizeEvent()
        {
            //should be invoked after the window Handle has been created
            if (mainWindowInstance == null || mainWindowInstance.Handle == IntPtr.Zero)
            {
                return;
            }

            var mainWindowSrc = HwndSource.FromHwnd(mainWindowInstance.Handle);
            // The hook sees every message to the main window's handle; a null source adds nothing.
            mainWindowSrc?.AddHook(HwndMessageHook);
        }

        /// <summary>
        /// Win32 messages that bracket an interactive move or resize of the window.
        /// </summary>
        private const int WmEnterSizeMove = 0x0231;
        private const int WmExitSizeMove = 0x0232;
        /// <summary>
        /// Blocks session activation for the length of a move or resize, then activates the current
        /// tab when it ends.
        /// </summary>
        private IntPtr HwndMessageHook(IntPtr wnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //WM_ENTERSIZEMOVE
            if (msg == WmEnterSizeMove)
            {
                CanActivate = false; //Block clicking on PuTTY sessions
            }

            //WM_EXITSIZEMOVE
            if (msg == WmExitSizeMove)
            {
                CanActivate = true; //Enable clicking on PuTTY sessions
                // Re-activating here restores the embedded session once the mouse button is
                // released after the drag.
                ActivateTab(); //Activate tab with embeded PuTTY session after mouse button is unpressed
            }

            // handled is never set, so every message also goes on to normal processing.
            return IntPtr.Zero;
        }
    }
}
