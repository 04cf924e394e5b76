/*
 * Collects the fields for a new connection session, optional new credentials and an optional
 * post-authentication script, then hands them to the main window view model. Nearly all public
 * properties read and write a working Session and Credentials pair created in CreateNewObjects, so
 * edits go straight into those objects. The constructor builds the combo box lists from the shared
 * application view model, and the credentials list is rebuilt whenever the shared credentials
 * collection changes. The add command runs InputIsValid, which validates and also fills in default
 * names, then links the script, chooses new or existing credentials, calls AddNewSession and
 * starts over with fresh objects. Cleanup removes the event handlers added in the constructor and
 * in CtrlW.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using log4net;
using Microsoft.Win32;
using GalaSoft.MvvmLight.CommandWpf;
using VelmeVex.BaseClasses;
using VelmeVex.Interface;
using System.Reflection;
using VelmeVex.Utilities;
using VelmeVex.Model;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;

namespace VelmeVex.ViewModel
{
    public class NewSessionTabViewModel : TabBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for DownloadWinSCPCommand, created on first read of that property and
        /// reused after that.
        /// </summary>
        private RelayCommand<object> MyDownloadWinSCPCommand;
        /// <summary>
        /// Starts as true; only the ConnectionType setter changes it afterwards, and that setter
        /// raises the matching notification.
        /// </summary>
        public bool TerminalProtocolSelected { get; set; } = true;

        #region constructor
        /// <summary>
        /// A null session or null credentials is replaced with a fresh object. The handler attached
        /// at the end is detached again in Cleanup.
        /// </summary>
        public NewSessionTabViewModel(MainWindow mainWindow, Session session, Credentials credentials) : base(mainWindow)
        {
            log.Debug("ViewModelNewSessionWindow()");
            // Runs first so NewSession and NewCredentials exist before any wrapper property reads
            // them.
            CreateNewObjects(session, credentials);
            AddSessionCommand = new RelayCommand<object>(OnAddSession);
            OpenKeyFileCommand = new RelayCommand(OnOpenKeyFile);
            OpenScriptFileCommand = new RelayCommand(OnOpenScriptFile);
            CancelCommand = new RelayCommand(OnCloseWindow);
            CreateConnectionTypeList();
            ColorList            = MainWindow.AppViewModel.SessionColors;
            // Must be created before InitializeCredentialList, which clears and refills this
            // collection.
            CredentialsList      = new ObservableCollection<ComboBoxCredentials>();
            InitializeCredentialList();
            Sessions             = MainWindow.AppViewModel.Sessions;
            Credentials          = MainWindow.AppViewModel.Credentials;
            // A sorted copy of the shared scripts, so later additions to AuthScripts only appear
            // here when OnOpenScriptFile rebuilds it.
            Scripts              = new ObservableCollection<AuthenticateScript>(MainWindow.AppViewModel.AuthScripts.OrderBy(s => s.Name));
            MainWindow.AppViewModel.Credentials.CollectionChanged += PrepareNewSessionDialog;
        }
        #endregion constructor

        /// <summary>
        /// With no arguments, as called after a successful add, it resets the form to empty
        /// objects; SelectedScript becomes a blank script object, not null.
        /// </summary>
        private void CreateNewObjects(Session session = null, Credentials credentials = null)
        {
            log.Debug("CreateNewObjects()");
            NewSession = session ?? new Session();
            NewCredentials = credentials ?? new Credentials();
            SelectedScript = new AuthenticateScript();
        }

        #region commands
        /// <summary>
        /// Stored on NewSession; a null value from the combo box is ignored, so clearing the
        /// selection keeps the current color.
        /// </summary>
        public Brush SelectedColor { get
            {
                return NewSession.Color;
            }
            set {
                if (value == null)
                    return;

                NewSession.Color = value;
                NotifyPropertyChanged("SelectedColor");
            }
        }

        public ICommand DownloadWinSCPCommand
        {
            get
            {
                if (MyDownloadWinSCPCommand == null)
                {
                    MyDownloadWinSCPCommand = new RelayCommand<object>(DownloadWinSCP);
                }
                return MyDownloadWinSCPCommand;
            }
        }
        public void DownloadWinSCP(object args)
        {
            // Passes the command argument, this class's logger and the main window to the shared
            // download routine.
            DownloadWinSCPLibraries.DownloadWinSCP(args, log, MainWindow);
        }

        #endregion commands

        #region ComboBoxLists & properties

        private ObservableCollection<ViewModel.ComboBoxConnectionType> connectionTypeList;
        public ObservableCollection<ViewModel.ComboBoxConnectionType> ConnectionTypeList
        {
            get
            {
                return connectionTypeList;
            }
            set
            {
                connectionTypeList = value;
                NotifyPropertyChanged("ConnectionTypeList");
            }
        }

        /// <summary>
        /// Holds the same collection instance as the application's SessionColors, assigned in the
        /// constructor.
        /// </summary>
        public ObservableCollection<Brush> ColorList { get; set; }
        
        private ObservableCollection<ComboBoxCredentials> credentialsList;
        public ObservableCollection<ComboBoxCredentials> CredentialsList {
            get
            {
                return credentialsList;
            }
            set
            {
                credentialsList = value;
                NotifyPropertyChanged("CredentialsList");
            }
        }
        /// <summary>
        /// The shared credentials collection, used for the duplicate name check in InputIsValid and
        /// to look up the chosen CredentialsID in OnAddSession.
        /// </summary>
        private ObservableCollection<Credentials> Credentials { get; set; }

        private ObservableCollection<Session> Sessions { get; set; }

        public ObservableCollection<AuthenticateScript> Scripts { get; set; }


        private bool saveSessionPropertyCheck;
        public bool SaveSessionPropertyCheck
        {
            get
            {
                return saveSessionPropertyCheck;
            }
            set
            {
                saveSessionPropertyCheck = value;
                // Unchecking resets the session color to a fixed brush; checking leaves the
                // current color alone.
                if (!saveSessionPropertyCheck)
                {
                    SelectedColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#176998");
                }
                NotifyPropertyChanged("SaveSessionPropertyCheck");
            }
        }

        private bool saveCredentialsCheck;
        public bool SaveCredentialsCheck
        {
            get
            {
                return saveCredentialsCheck;
            }
            set
            {
                // Clearing the name on uncheck lets InputIsValid generate one, because
                // PreFillCredentialsName only fills an empty name.
                if (!value)
                {
                    CredentialsName = "";
                }
                saveCredentialsCheck = value;
                NotifyPropertyChanged("SaveCredentialsCheck");
            }
        }

        private bool usePostAuthScriptCheck;
        public bool UsePostAuthScriptCheck
        {
            get
            {
                return usePostAuthScriptCheck;
            }
            set
            {
                usePostAuthScriptCheck = value;
                NotifyPropertyChanged("UsePostAuthScriptCheck");
            }
        }
        #endregion ComboBoxLists & properties

        #region Session properties 
        /// <summary>
        /// Builds "Ip:Port" and appends a rising counter until the name is unused. Example: Ip
        /// "host" and Port 22 gives "host:22"; if that exists, "host:22 (1)", then "host:22 (2)"
        /// and so on.
        /// </summary>
        private void PreFillSessionName()
        {
            string sessionName = "";
            int counter = 1;

            sessionName = Ip + ":" + Port.ToString();
            while (!SessionNameIsNotExist(sessionName))
            {
                sessionName = Ip + ":" + Port.ToString() + " (" + counter.ToString() + ")";
                counter++;
            }
            SessionName = sessionName;
        }

        /// <summary>
        /// True when no session in the shared list has exactly this name, compared with ordinal
        /// string equality.
        /// </summary>
        private bool SessionNameIsNotExist(string name)
        {
            return MainWindow.AppViewModel.Sessions.FirstOrDefault(s => s.SessionName == name) == null;
        }

        /// <summary>
        /// This getter has side effects. It trims CredentialsName and SessionName, may fill in a
        /// credentials name and a session name, and adds or removes errors. The result also counts
        /// errors raised elsewhere, because it returns !HasErrors.
        /// </summary>
        public bool InputIsValid
        {
            get
            {
                // Re-runs the setter validation so untouched fields are checked too before saving.
                this.ValidateProperty("Ip", Ip);
                this.ValidateProperty("Port", Port);
                this.ValidateProperty("TelnetConnectionWaitSeconds", TelnetConnectionWaitSeconds);
                // Credentials are checked only when new ones will be saved; otherwise any old
                // credentials name error is dropped.
                if (WantToSaveCredentials())
                {
                    // With the save box unchecked, a generated name fills an empty name so the
                    // user need not type one.
                    if (!SaveCredentialsCheck)
                        PreFillCredentialsName();
                    // Trimmed before the duplicate check, so " work " and "work" count as the same
                    // name.
                    CredentialsName = CredentialsName.Trim();
                    if (!string.IsNullOrEmpty(CredentialsName))
                    {
                        // Compared against every stored credential; no Id is excluded here.
                        if (Credentials.Any(c => c.CredentialsName == CredentialsName))
                            AddError("CredentialsName", "Credentials name already exists");
                        else
                            RemoveError("CredentialsName");
                    }
                    else
                    {
                        AddError("CredentialsName", "Empty credentials name");
                    }
                }
                else
                {
                    RemoveError("CredentialsName");
                }
                SessionName = SessionName.Trim();
                if (string.IsNullOrEmpty(SessionName))
                {
                    // An empty session name is not reported as an error; a generated unique name
                    // is filled in instead.
                    PreFillSessionName();
                }
                else if (MainWindow.AppViewModel.Sessions.FirstOrDefault(s => s.SessionName == SessionName && s.Id != NewSession.Id) != null)
                {
                    // The session's own Id is excluded so an existing session being edited may
                    // keep its name.
                    AddError("SessionName", "Session name already exists");
                }
                else
                {
                    RemoveError("SessionName");
                }
                // A script is required only when the post-auth script box is ticked.
                if (UsePostAuthScriptCheck && ScriptID == Guid.Empty)
                {
                    AddError("ScriptID", "No script was selected");
                }
                else
                {
                    RemoveError("ScriptID");
                }
                // NoFTProtocol is the placeholder entry listed when the WinSCP files are missing,
                // so choosing it blocks saving; the error text is empty.
                if (ConnectionType == ConnectionTypeEnum.NoFTProtocol)
                {
                    AddError("ConnectionType", "");
                }
                else
                {
                    RemoveError("ConnectionType");
                }
                // A key file is optional; when a path is given, it must exist at validation time.
                if (!string.IsNullOrEmpty(PrivateKeyPath))
                {
                    if (File.Exists(PrivateKeyPath))
                    {
                        RemoveError("PrivateKeyPath");
                    }
                    else
                    {
                        AddError("PrivateKeyPath", "File does not exist");
                    }
                }
                else
                {
                    RemoveError("PrivateKeyPath");
                }
                // HasErrors also counts errors set earlier by the setters' ValidateProperty calls,
                // not only the ones set in this getter.
                return !HasErrors;
            }
        }

        public string IPLabelContent { get; set; }

        public string PortLabelContent { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Logs each notification and raises the PropertyChanged event declared in this class.
        /// </summary>
        private void NotifyPropertyChanged(string Property)
        {
            log.Debug("NotifyPropertyChanged(" + Property + ")");
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property));
        }

        private Guid script;
        public Guid ScriptID
        {
            get
            {
                return script;
            }
            set
            {
                script = value;
                NotifyPropertyChanged("ScriptID");
                // Choosing a script clears its error at once; an empty Guid adds no error here,
                // that waits for InputIsValid.
                if (script != Guid.Empty)
                {
                    RemoveError("ScriptID");
                }
            }
        }

        private AuthenticateScript selectedScript;
        public AuthenticateScript SelectedScript
        {
            get
            {
                return selectedScript;
            }
            set
            {
                selectedScript = value;
                NotifyPropertyChanged("SelectedScript");
            }
        }

        #region New Credentials

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Credentials name is required")]
        public string CredentialsName
        {
            get
            {
                return NewCredentials.CredentialsName;
            }
            set
            {
                // Written straight into NewCredentials, so InputIsValid and PreFillCredentialsName
                // see the value without any copy step.
                NewCredentials.CredentialsName = value;
                NotifyPropertyChanged("CredentialsName");
            }
        }

        public string UserName
        {
            get
            {
                return NewCredentials.Username;
            }
            set
            {
                // The user name is trimmed on every set; password and passphrase are stored as
                // given.
                NewCredentials.Username = value.Trim();
            }
        }

        public string Password
        {
            get
            {
                return NewCredentials.Password;
            }
            set
            {
                NewCredentials.Password = value;
            }
        }

        public string PrivateKeyPath
        {
            get
            {
                return NewCredentials.PrivateKeyPath;
            }
            set
            {
                NewCredentials.PrivateKeyPath = value;
                NotifyPropertyChanged("PrivateKeyPath");
            }
        }

        public string Passphrase
        {
            get
            {
                return NewCredentials.Passphrase;
            }
            set
            {
                NewCredentials.Passphrase = value;
            }
        }

        #endregion New Credentials Properties

        /// <summary>
        /// Working objects behind the wrapper properties; OnAddSession passes them on and then
        /// CreateNewObjects replaces them.
        /// </summary>
        private Session NewSession { get; set; }

        private Credentials NewCredentials { get; set; }

        #region session

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "IP or hostname is required")]
        public string Ip
        {
            get
            {
                return NewSession.Ip;
            }
            set
            {
                NewSession.Ip = value;
                // Each new value goes through ValidateProperty, so errors update while typing.
                ValidateProperty("Ip", value);
            }
        }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Invalid port")]
        [System.ComponentModel.DataAnnotations.Range(0, 65535, ErrorMessage = "Invalid port")]
        public int Port
        {
            get
            {
                return NewSession.Port;
            }
            set
            {
                NewSession.Port = value;
                // Notifies before validating, so the binding sees the new value together with any
                // resulting error.
                NotifyPropertyChanged("Port");
                ValidateProperty("Port", value);
            }
        }


        public ConnectionTypeEnum ConnectionType
        {
            get
            {
                return NewSession.ConnectionType;
            }
            set
            {
                // Runs before the new type is stored and only swaps the standard ports, so a
                // custom port survives a type change. Example: SSHv2 on 22 switched to Telnet
                // gives 23, while 2222 stays 2222.
                SetDefaultPort(value);
                NewSession.ConnectionType = value;
                NotifyPropertyChanged("ConnectionType");
                // PassphraseSettingsVisible is computed from ConnectionType, so it must be
                // re-announced whenever the type changes.
                NotifyPropertyChanged("PassphraseSettingsVisible");
                // This runs after the assignment, so ConnectionType here already holds the new
                // type.
                TerminalProtocolSelected = (ConnectionType                      == ConnectionTypeEnum.SSHv1        || 
                                            ConnectionType                      == ConnectionTypeEnum.SSHv2        || 
                                            value                               == ConnectionTypeEnum.Telnet);
                NotifyPropertyChanged("TerminalProtocolSelected");
                // Picking a real protocol clears the placeholder error immediately instead of
                // waiting for the next save attempt.
                if (NewSession.ConnectionType != ConnectionTypeEnum.NoFTProtocol)
                {
                    RemoveError("ConnectionType");
                }
            }
        }

        public bool PassphraseSettingsVisible
        {
            get
            {
                // True for SSHv1, SSHv2, SCP and SFTP; false for Telnet, FTP and the NoFTProtocol
                // placeholder.
                return (ConnectionType          == ConnectionTypeEnum.SSHv1   ||
                        ConnectionType          == ConnectionTypeEnum.SSHv2   || 
                        ConnectionType          == ConnectionTypeEnum.SCP     || 
                        ConnectionType          == ConnectionTypeEnum.SFTP);
            }
        }

        [System.ComponentModel.DataAnnotations.Range(1, 60, ErrorMessage = "1-60")]
        public int TelnetConnectionWaitSeconds
        {
            get
            {
                return NewSession.TelnetConnectionWaitSeconds;
            }
            set
            {
                // Validated on each set and again in InputIsValid; the attribute above allows 1 to
                // 60.
                NewSession.TelnetConnectionWaitSeconds = value;
                NotifyPropertyChanged("TelnetConnectionWaitSeconds");
                ValidateProperty("TelnetConnectionWaitSeconds", value);
            }
        }

        /// <summary>
        /// The parameter hides the ConnectionType property. Only the default ports 21, 22 and 23
        /// are replaced. Example: FTP with port 22 becomes 21. The default branch covers SSHv1,
        /// SSHv2, SCP, SFTP and NoFTProtocol, all moving to 22.
        /// </summary>
        private void SetDefaultPort(ConnectionTypeEnum ConnectionType)
        {
            switch (ConnectionType)
            {
                case ConnectionTypeEnum.Telnet:
                    if (Port   == 21         || 
                        Port   == 22)
                    {
                        Port   = 23;
                    }
                    break;
                case ConnectionTypeEnum.FTP:
                    if (Port   == 22         || 
                        Port   == 23)
                    {
                        Port   = 21;
                    }
                    break;
                default:
                    if (Port   == 21         || 
                        Port   == 23)
                    {
                        Port   = 22;
                    }
                    break;
            }
        }

        public AuthenticationEnum Authentication
        {
            get
            {
                return NewSession.Authentication;
            }
            set
            {
                NewSession.Authentication = value;
                NotifyPropertyChanged("Authentication");
            }
        }

        /// <summary>
        /// Guid.Empty means no existing credentials were picked, matching the "create new" entry
        /// that InitializeCredentialList puts first.
        /// </summary>
        public Guid CredentialsID
        {
            get
            {
                return NewSession.CredentialsID;
            }
            set
            {
                NewSession.CredentialsID = value;
                NotifyPropertyChanged("CredentialsID");
            }
        }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Session name is required")]
        public string SessionName
        {
            get
            {
                return NewSession.SessionName;
            }
            set
            {
                NewSession.SessionName = value;
                NotifyPropertyChanged("SessionName");
            }
        }

        public string RemoteDirectory
        {
            get
            {
                return NewSession.RemoteDirectory;
            }
            set
            {
                NewSession.RemoteDirectory = value;
                NotifyPropertyChanged("RemoteDirectory");
            }
        }

        public bool LoggingEnabled
        {
            get
            {
                return NewSession.LoggingEnabled;
            }
            set
            {
                NewSession.LoggingEnabled = value;
                NotifyPropertyChanged("LoggingEnabled");
            }
        }
        #endregion
        #endregion Session properties

        /// <summary>
        /// Only fills an empty name. The counter starts at 0, so the first candidate uses the
        /// current credentials count: with 3 stored, it tries "Credentials (3)", then "(4)", until
        /// a free name is found.
        /// </summary>
        private void PreFillCredentialsName()
        {
            string credentialsName = "";
            int counter = 0;

            if (string.IsNullOrEmpty(CredentialsName))
            {
                do
                {
                    credentialsName = "Credentials (" + (MainWindow.AppViewModel.Credentials.Count + counter).ToString() + ")";
                    counter++;
                } while (!CredentialsNameIsNotExist(credentialsName));
                CredentialsName = credentialsName;
            }
        }

        private bool CredentialsNameIsNotExist(string name)
        {
            // NewCredentials' own Id is excluded so its current name never counts as taken by
            // itself.
            return MainWindow.AppViewModel.Credentials.FirstOrDefault(c => c.CredentialsName == name && c.Id != NewCredentials.Id) == null;
        }

        public RelayCommand<object> AddSessionCommand { get; set; }
        /// <summary>
        /// InputIsValid must run first because it may fill in the session and credentials names.
        /// After the handoff only the working objects are replaced; checkbox flags and ScriptID
        /// keep their values.
        /// </summary>
        private void OnAddSession(object password)
        {
            log.Debug("OnAddSession()");
            if (InputIsValid)
            {
                DeleteUnusedNewObjects();
                CreateRelations();
                NewSession.RemoteDirectory = NewSession.RemoteDirectory?.Trim();
                if (WantToSaveCredentials())
                {
                    // New credentials are linked to the session by Id before both are handed over.
                    NewSession.CredentialsID = NewCredentials.Id;
                    MainWindow.VmMainWindow.AddNewSession(NewSession, NewCredentials, SelectedScript);
                }
                else
                {
                    // Existing credentials are looked up in the shared list; null is passed when
                    // none was picked or the Id has no match.
                    Credentials credentialsToAdd = null;
                    if (CredentialsID != Guid.Empty)
                    {
                        credentialsToAdd = Credentials.FirstOrDefault(c => c.Id == CredentialsID);
                        NewSession.CredentialsID = CredentialsID;
                    }
                    MainWindow.VmMainWindow.AddNewSession(NewSession, credentialsToAdd, SelectedScript);
                }
                CreateNewObjects();
            }
        }

        /// <summary>
        /// Without the script option no script object is passed to AddNewSession.
        /// </summary>
        private void DeleteUnusedNewObjects()
        {
            log.Debug("DeleteUnusedNewObjects()");
            if (!UsePostAuthScriptCheck)
            {
                SelectedScript = null;
            }
        }

        /// <summary>
        /// Stores the chosen script Id on the session and resolves the matching object from
        /// Scripts, which is null if no entry has that Id.
        /// </summary>
        private void CreateRelations()
        {
            log.Debug("CreateRelations()");
            if (UsePostAuthScriptCheck)
            {
                log.Debug("CreateRelations() UsePostAuthScriptCheck");
                NewSession.AuthenticateScript = ScriptID;
                SelectedScript = Scripts.FirstOrDefault(s => s.Id == ScriptID);
            }
        }

        /// <summary>
        /// True when any credential field has text and no existing credentials entry is chosen.
        /// Example: a typed user name with existing credentials selected gives false, so nothing
        /// new is saved.
        /// </summary>
        private bool WantToSaveCredentials()
        {
            return (!string.IsNullOrEmpty(UserName) ||
                    !string.IsNullOrEmpty(Password) ||
                    !string.IsNullOrEmpty(PrivateKeyPath) ||
                    !string.IsNullOrEmpty(Passphrase)) &&
                    CredentialsID == Guid.Empty;
        }

        public RelayCommand OpenKeyFileCommand { get; set; }
        private void OnOpenKeyFile()
        {
            log.Debug("OnOpenKeyFile()");
            var dialog = new OpenFileDialog();
            dialog.ShowDialog();
            // A cancelled dialog leaves FileName empty, so the current key path is kept.
            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                PrivateKeyPath = dialog.FileName;
            }
        }

        public RelayCommand OpenScriptFileCommand { get; set; }
        private void OnOpenScriptFile()
        {
            log.Debug("OnOpenScriptFile()");
            var dialog = new OpenFileDialog();
            dialog.ShowDialog();
            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                // Picking an already known file reuses its entry by path; a new file is added to
                // the shared AuthScripts and Scripts is rebuilt, sorted by name.
                var knownScript = Scripts.FirstOrDefault(s => s.FilePath == dialog.FileName);
                if (knownScript == null)
                {
                    knownScript = new AuthenticateScript();
                    knownScript.Id = Guid.NewGuid();
                    knownScript.FilePath = dialog.FileName;
                    knownScript.Name = dialog.SafeFileName;
                    MainWindow.AppViewModel.AuthScripts.Add(knownScript);
                    Scripts = new ObservableCollection<AuthenticateScript>(MainWindow.AppViewModel.AuthScripts.OrderBy(s => s.Name));
                    NotifyPropertyChanged("Scripts");
                }
                // Setting the Id selects the script in the combo box and clears any missing-script
                // error.
                ScriptID = knownScript.Id;
            }
        }

        public RelayCommand CancelCommand { get; set; }

        private void OnCloseWindow()
        {
            log.Debug("Cancel command = Close Window()");
            // Leaves without saving by switching to a newly created overview tab.
            MainWindow.VmMainWindow.SwitchTabs(MainWindow.VmMainWindow.CreateOverviewTab());
        }

        /// <summary>
        /// Subscribed in the constructor to the shared credentials collection, so any addition or
        /// removal rebuilds the list.
        /// </summary>
        public void PrepareNewSessionDialog(object sender, EventArgs args)
        {
            log.Debug("CreateCredentialList()");
            InitializeCredentialList();
        }

        private void InitializeCredentialList()
        {
            log.Debug("InitializeCredentialList()");
            CredentialsList.Clear();
            // The first entry uses Guid.Empty for creating new credentials; stored entries follow
            // sorted by name, skipping unnamed ones and repeated Ids.
            CredentialsList.Add(new ComboBoxCredentials(Guid.Empty, "- Create new credentials -"));
            foreach (Credentials credentials in this.MainWindow.AppViewModel.Credentials.OrderBy(x => x.CredentialsName))
            {
                if (!string.IsNullOrEmpty(credentials.CredentialsName) && !CredentialsList.Any(i => i.TypeGuid == credentials.Id))
                {
                    CredentialsList.Add(new ComboBoxCredentials(credentials.Id, credentials.CredentialsName));
                }
            }
            // Clearing the list drops the combo box's selection, so the chosen entry is announced
            // again to select it in the refilled list.
            NotifyPropertyChanged("CredentialsID");
        }

        private void CreateConnectionTypeList()
        {
            log.Debug("CreateConnectionTypeList()");
            // The three terminal protocols are always offered.
            ConnectionTypeList = new ObservableCollection<ComboBoxConnectionType>()
            {
                new ComboBoxConnectionType (ConnectionTypeEnum.SSHv2,    "SSHv2",    ""),
                new ComboBoxConnectionType (ConnectionTypeEnum.SSHv1,   "SSHv1",     ""),
                new ComboBoxConnectionType (ConnectionTypeEnum.Telnet,    "Telnet",   "")
            };

            // Both WinSCP files must sit next to the running assembly for SCP, SFTP and FTP to be
            // offered; otherwise one placeholder entry is added with the "Download" text.
            var dllPath = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).LocalPath;
            if (File.Exists(Path.Combine(dllPath, "WinSCP.exe")) && File.Exists(Path.Combine(dllPath, "WinSCPnet.dll")))
            {
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.SCP,   "SCP",    ""));
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.SFTP,  "SFTP",   ""));
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.FTP,   "FTP",    ""));
            }
            else
            {
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.NoFTProtocol,   "SCP/SFTP/FTP (not available yet)",    "Download"));
            }
        }
        #region overrides

        protected override void ActivateTab()
        {
            // Brings the main window forward only when it has a window handle and is not already
            // in the foreground.
            if (MainWindow != null && MainWindow.Handle != IntPtr.Zero && Win32.GetForegroundWindow() != MainWindow.Handle)
            {
                Win32.SetForegroundWindow(MainWindow.Handle);
            }
        }

        public override void Cleanup()
        {
            // Detaches both handlers added by this view model so the shared objects stop calling
            // into a closed tab.
            MainWindow.AppViewModel.Credentials.CollectionChanged -= PrepareNewSessionDialog;
            App.hotKeys.PropertyChanged -= HotKeysDisabledPropChanged;
            base.Cleanup();
        }

        private string ctrlW;
        /// <summary>
        /// The first read subscribes to hot key changes and computes the text; an empty string is
        /// not null, so later reads do not subscribe again.
        /// </summary>
        public string CtrlW
        {
            get
            {
                if (ctrlW == null)
                {
                    App.hotKeys.PropertyChanged += HotKeysDisabledPropChanged;
                    CtrlW = App.hotKeys.HotKeysDisabled ? "" : "Ctrl+W";
                }
                return ctrlW;
            }
            set
            {
                ctrlW = value;
            }
        }
        /// <summary>
        /// Event Handler to make sure the string field in VM is updated
        /// when hot keys are changed appropriately
        /// </summary>
        private void HotKeysDisabledPropChanged(object sender, PropertyChangedEventArgs args)
        {
            // Recomputes the shortcut text on any hot key property change and notifies the
            // binding.
            CtrlW = App.hotKeys.HotKeysDisabled ? "" : "Ctrl+W";
            NotifyPropertyChanged("CtrlW");
        }

        #endregion overrides

        /// <summary>
        /// One static logger shared by all instances of this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
