/*
 * Backs a settings form that edits one session at a time. It keeps a working copy of a session and
 * a draft credentials object, and exposes their fields as bindable properties. On save it
 * validates them and writes them into the shared session and credentials collections of the main
 * window's app view model. The settings list view model drives it through ShowSelectedSession,
 * CreateNewSession and DeleteCurrentSession; each resets the working copy and calls UpdateGUI to
 * re-raise notifications for every bound field. MainWindow must be set before those calls, because
 * they read its collections. Errors are kept per property name and reported through
 * INotifyDataErrorInfo.
 */
#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using log4net;
using VelmeVex.View.Settings;
using ChromeTabs;
using System.Windows.Controls;
using System.Windows.Forms;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using VelmeVex.Model;

#endregion

namespace VelmeVex.ViewModel.VM_Settings
{
    /// <summary>
    /// Change notifications go through this class's own PropertyChanged event and
    /// NotifyPropertyChanged helper. Validation state lives in the errors dictionary below.
    /// </summary>
    internal class EditSessionViewModel : ViewModelBase, INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private MainWindow mainWindow;

        private ObservableCollection<ComboBoxConnectionType> connectionTypeList;

        private ObservableCollection<ComboBoxCredentials> credentialsList;

        /// <summary>
        /// Created lazily by the DownloadWinSCPCommand getter on first access.
        /// </summary>
        private GalaSoft.MvvmLight.CommandWpf.RelayCommand<object> MyDownloadWinSCPCommand;

        private Visibility okValidationVisibility;

        /// <summary>
        /// Recomputed on every ConnectionType set: true for SSHv1, SSHv2 and Telnet.
        /// </summary>
        public bool TerminalProtocolSelected { get; set; } = true;

        /// <summary>
        /// Label of the Guid.Empty entry that UpdateCredentialsList always puts first in
        /// CredentialsList. Choosing it leaves CredentialsID empty, which shows the draft
        /// credentials form.
        /// </summary>
        private string CreateNewCredentialsString = "- Create new credentials -";

        /// <summary>
        /// MainWindow is not set yet, so CredentialsList stays empty here. It is filled later by
        /// UpdateCredentialsList.
        /// </summary>
        public EditSessionViewModel()
        {
            log.Debug("EditSessionViewModel()");

            EditedSession = new Session();

            EditedCredentials = new Credentials();

            CreateConnectionTypeList();

            SaveSessionCommand = new RelayCommand<object>(OnSaveSession);

            CancelCommand = new RelayCommand(OnCancelSession);

            OpenScriptFileCommand = new RelayCommand(OnOpenScriptFile);

            OpenKeyFileCommand = new RelayCommand(OnOpenKeyFile);

            HideNotificationCommand = new RelayCommand(OnHideNotification);

            SelectionChangedCommand = new RelayCommand<ComboBox>(OnSelectionChanged);

            CredentialsList = new ObservableCollection<ComboBoxCredentials>();

            // UpdateGUI reads CredentialsList and ConnectionTypeList, so both must be created
            // before this call.
            UpdateGUI(Visibility.Hidden);
        }

        public MainWindow MainWindow
        {
            get => mainWindow;
            // Subscribes UpdateCredentialsList to the shared credentials collection, so the combo
            // is rebuilt when credentials are added or removed elsewhere.
            set
            {
                mainWindow = value;
                this.MainWindow.AppViewModel.Credentials.CollectionChanged += UpdateCredentialsList;

                // AllScripts reads through MainWindow, so this needs the assignment above. Scripts
                // is a name-sorted snapshot rather than the live collection, which is why the
                // handler below rebuilds it on every change.
                Scripts = new ObservableCollection<AuthenticateScript>(AllScripts.OrderBy(s => s.Name));
            
                AllScripts.CollectionChanged += (sender, args) =>
                {
                    Scripts = new ObservableCollection<AuthenticateScript>(AllScripts.OrderBy(s => s.Name));
                    NotifyPropertyChanged("Scripts");
                };
            }
        }

        public Brush TitleBackground { get; set; }

        #region Edited session

        public Session EditedSession { get; set; }

        /// <summary>
        /// True after CreateNewSession; false after ShowSelectedSession and after a successful
        /// save.
        /// </summary>
        public bool NewItem { get; set; }
        public ObservableCollection<ComboBoxConnectionType> ConnectionTypeList
        {
            get => connectionTypeList;
            set
            {
                connectionTypeList = value;
                NotifyPropertyChanged("ConnectionTypeList");
            }
        }
        public ObservableCollection<ComboBoxCredentials> CredentialsList
        {
            get => credentialsList;
            set
            {
                credentialsList = value;
                NotifyPropertyChanged("CredentialsList");
            }
        }

        public ComboBoxCredentials SelectedCredentials { get; set; }

        public ComboBoxConnectionType SelectedConnectionType { get; set; }

        /// <summary>
        /// The list view model that raised the last show or create event. Save and cancel call back
        /// into it, so one of those events must have fired first.
        /// </summary>
        private SettingsItemsListViewModel SessionListVm { get; set; }

        public System.Windows.Input.ICommand DownloadWinSCPCommand
        {
            get
            {
                if (MyDownloadWinSCPCommand == null)
                {
                    MyDownloadWinSCPCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<object>(DownloadWinSCP);
                }

                return MyDownloadWinSCPCommand;
            }
        }
        public void DownloadWinSCP(object args)
        {
            DownloadWinSCPLibraries.DownloadWinSCP(args, log, this.MainWindow);
        }
        /// <summary>
        /// The sender must be a SettingsItemsListViewModel, or the cast throws. The selected
        /// session is copied, so edits don't touch the stored session until save.
        /// </summary>
        public void ShowSelectedSession(object sender, EventArgs args)
        {
            log.Debug("ShowSelectedSession(object sender, EventArgs args)");

            // Runs before EditedSession is replaced, so the credentials check inside it still sees
            // the previous session. The UpdateGUI call below refreshes the form again for the new
            // one.
            UpdateCredentialsList();

            TitleBackground = Brushes.White;
            SessionListVm = (SettingsItemsListViewModel)sender;
            EditedSession = LoadSelectedSession(((SettingsItemsListViewModel)sender).SelectedObject as Session);
            NewItem = false;
            UpdateGUI();
            HideNotifications();
        }

        /// <summary>
        /// Builds a field-by-field copy. LastTimeOpen and OpenCounter are not copied. SaveSession
        /// does not write them back for an existing session either, so their stored values stay.
        /// </summary>
        private Session LoadSelectedSession(Session session)
        {
            log.Debug("LoadSelectedSession(Session session)");

            EditedSession = new Session();
            EditedSession.Id = session.Id;
            EditedSession.AuthenticateScript = session.AuthenticateScript;
            // Maps the stored brush to the palette instance with the same string form, so the
            // selected item matches an entry of ColorList. A null color falls back to the first
            // palette entry. If no entry matches, Color becomes null.
            EditedSession.Color =
                MainWindow.AppViewModel.SessionColors.FirstOrDefault(x =>
                    x.ToString() == (session.Color ?? MainWindow.AppViewModel.SessionColors[0]).ToString());
            // Goes through the property rather than the field, so the WinSCP check and the
            // visibility notifications run. An SCP, SFTP or FTP session loads as NoFTProtocol when
            // the WinSCP files are missing.
            ConnectionType = session.ConnectionType;
            EditedSession.Authentication = session.Authentication;
            EditedSession.CredentialsID = session.CredentialsID;

            // The draft is cleared only when the session has no linked credentials. Otherwise the
            // form stays hidden, because CredentialsID is non-empty.
            if (EditedSession.CredentialsID == Guid.Empty)
            {
                EditedCredentials = new Credentials();
            }

            EditedSession.Ip = session.Ip;
            EditedSession.Port = session.Port;
            EditedSession.SerialLine = session.SerialLine;
            EditedSession.SessionName = session.SessionName;
            EditedSession.Speed = session.Speed;
            EditedSession.TelnetConnectionWaitSeconds = session.TelnetConnectionWaitSeconds;
            EditedSession.LoggingEnabled = session.LoggingEnabled;
            EditedSession.RemoteDirectory = session.RemoteDirectory;
            return EditedSession;
        }

        /// <summary>
        /// SaveSession later looks up a stored session by EditedSession.Id and adds a new one when
        /// none matches.
        /// </summary>
        public void CreateNewSession(object sender, EventArgs args)
        {
            log.Debug("CreateNewSession(object sender, EventArgs args)");

            UpdateCredentialsList();

            // The tinted title marks a new item; ShowSelectedSession and cancel set it back to
            // white.
            TitleBackground = (SolidColorBrush)new BrushConverter().ConvertFromString("#E5F9FA");
            SessionListVm = (SettingsItemsListViewModel)sender;
            EditedSession = new Session();
            EditedCredentials = new Credentials();
            NewItem = true;
            UpdateGUI();
            HideNotifications();
        }

        /// <summary>
        /// Only clears the working copies and hides the form; it neither touches the stored
        /// collections nor calls SessionListVm.
        /// </summary>
        public void DeleteCurrentSession(object sender, EventArgs args)
        {
            log.Debug("DeleteCurrentSession(object sender, EventArgs args)");

            EditedSession = new Session();
            EditedCredentials = new Credentials();
            UpdateGUI(Visibility.Hidden);
        }

        /// <summary>
        /// Null until MainWindow is assigned.
        /// </summary>
        public ObservableCollection<Brush> ColorList => MainWindow?.AppViewModel.SessionColors;

        /// <summary>
        /// Checked against the attributes on every set, so out-of-range input such as 70000 is
        /// flagged at once. The setter raises no change notification; UpdateGUI and SetDefaultPort
        /// do.
        /// </summary>
        [Required(ErrorMessage = "Port is required")]
        [Range(0, 65535, ErrorMessage = "Invalid port")]
        public int Port
        {
            get
            {
                return EditedSession.Port;
            }

            set
            {
                EditedSession.Port = value;
                ValidateProperty("Port", value);
            }
        }

        /// <summary>
        /// Not checked on set; InputIsValid checks Required. An empty or whitespace-only string
        /// fails it.
        /// </summary>
        [Required(ErrorMessage = "IP or hostname is required")]
        public string Ip
        {
            get
            {
                return EditedSession.Ip;
            }

            set
            {
                EditedSession.Ip = value;
            }
        }

        [Required(ErrorMessage = "Session name is required")]
        public string SessionName
        {
            get
            {
                return EditedSession.SessionName;
            }

            set
            {
                EditedSession.SessionName = value;
            }
        }

        /// <summary>
        /// Example: choosing SFTP while WinSCP.exe or WinSCPnet.dll is missing stores NoFTProtocol,
        /// which InputIsValid then rejects. UsePostAuthScriptCheck is re-notified because its
        /// getter depends on the type.
        /// </summary>
        public ConnectionTypeEnum ConnectionType
        {
            get
            {
                return EditedSession.ConnectionType;
            }

            set
            {
                EditedSession.ConnectionType = value;

                if (value == ConnectionTypeEnum.SCP || value == ConnectionTypeEnum.SFTP || value == ConnectionTypeEnum.FTP)
                {
                    if (!IsWinSCPDownloaded())
                    {
                        EditedSession.ConnectionType = ConnectionTypeEnum.NoFTProtocol;
                    }
                }

                NotifyPropertyChanged("PassphraseSettingsVisible");
                TerminalProtocolSelected = ConnectionType == ConnectionTypeEnum.SSHv1 || ConnectionType == ConnectionTypeEnum.SSHv2 || value == ConnectionTypeEnum.Telnet;
                NotifyPropertyChanged("TerminalProtocolSelected");
                NotifyPropertyChanged("UsePostAuthScriptCheck");
            }
        }

        /// <summary>
        /// True for SSH and SCP/SFTP; false for Telnet and FTP.
        /// </summary>
        public bool PassphraseSettingsVisible => ConnectionType == ConnectionTypeEnum.SSHv1 || ConnectionType == ConnectionTypeEnum.SSHv2 || ConnectionType == ConnectionTypeEnum.SCP || ConnectionType == ConnectionTypeEnum.SFTP;

        /// <summary>
        /// Guid.Empty means no existing credentials are linked and the draft form is used. The
        /// setter updates the form's visibility.
        /// </summary>
        public Guid CredentialsID
        {
            get
            {
                return EditedSession.CredentialsID;
            }

            set
            {
                EditedSession.CredentialsID = value;
                NotifyPropertyChanged("CredentialsID");
                UpdateCredentialsControlsVisibility();
            }
        }

        public Guid ScriptId
        {
            get { return EditedSession.AuthenticateScript; }
            set
            {
                EditedSession.AuthenticateScript = value;
                NotifyPropertyChanged("ScriptId");
            }
        }
        /// <summary>
        /// A null value falls back to #176998. UpdateColorListVisibility treats that as the
        /// default, so the custom color checkbox turns off.
        /// </summary>
        public Brush SelectedColor
        {
            get { return EditedSession.Color; }
            set
            {
                EditedSession.Color = value ?? (SolidColorBrush)new BrushConverter().ConvertFrom("#176998");
                NotifyPropertyChanged("SelectedColor");
            }
        }

        /// <summary>
        /// Checked on set. A bad value stays in errors until HideNotifications clears it, so it
        /// blocks save even if the type is later changed away from Telnet. SaveSession stores 0 for
        /// types other than Telnet.
        /// </summary>
        [Range(1, 60, ErrorMessage = "1-60")]
        public int TelnetConnectionWaitSeconds
        {
            get
            {
                return EditedSession.TelnetConnectionWaitSeconds;
            }
            set
            {
                EditedSession.TelnetConnectionWaitSeconds = value;
                NotifyPropertyChanged("TelnetConnectionWaitSeconds");
                ValidateProperty("TelnetConnectionWaitSeconds", TelnetConnectionWaitSeconds);
            }
        }

        /// <summary>
        /// On save this is trimmed and kept only for SCP, SFTP and FTP; other types store null.
        /// </summary>
        public string RemoteDirectory
        {
            get
            {
                return EditedSession.RemoteDirectory;
            }
            set
            {
                EditedSession.RemoteDirectory = value;
                NotifyPropertyChanged("RemoteDirectory");
            }
        }

        /// <summary>
        /// On save this is kept only for SSHv1, SSHv2 and Telnet.
        /// </summary>
        public bool LoggingEnabled
        {
            get
            {
                return EditedSession.LoggingEnabled;
            }
            set
            {
                EditedSession.LoggingEnabled = value;
            }
        }

        public RelayCommand<ComboBox> SelectionChangedCommand { get; set; }

        /// <summary>
        /// Acts only while the drop-down is open, so the port is reset only when the user picks
        /// from the list. Selection changes made while it is closed, such as setting
        /// SelectedConnectionType in code, leave the port alone.
        /// </summary>
        private void OnSelectionChanged(ComboBox cb)
        {
            if (cb.IsDropDownOpen)
            {
                SetDefaultPort(ConnectionType);
            }
        }

        #endregion

        #region Edited credential

        /// <summary>
        /// Draft for a new credentials set. It is stored only when WantToSaveCredentials holds at
        /// save time.
        /// </summary>
        public Credentials EditedCredentials { get; set; }

        public string UserName
        {
            get
            {
                return EditedCredentials.Username;
            }

            set
            {
                EditedCredentials.Username = value;
                NotifyPropertyChanged("UserName");
            }
        }

        public string Password
        {
            get
            {
                return EditedCredentials.Password;
            }

            set
            {
                EditedCredentials.Password = value;
                NotifyPropertyChanged("Password");
            }
        }

        public string PrivateKeyPath
        {
            get
            {
                return EditedCredentials.PrivateKeyPath;
            }

            set
            {
                EditedCredentials.PrivateKeyPath = value;
                NotifyPropertyChanged("PrivateKeyPath");
            }
        }

        public string Passphrase
        {
            get
            {
                return EditedCredentials.Passphrase;
            }

            set
            {
                EditedCredentials.Passphrase = value;
                NotifyPropertyChanged("Passphrase");
            }
        }

        public string CredentialsName
        {
            get
            {
                return EditedCredentials.CredentialsName;
            }
            set
            {
                EditedCredentials.CredentialsName = value;
                NotifyPropertyChanged("CredentialsName");
            }
        }
        #endregion

        #region Save session

        public RelayCommand<object> SaveSessionCommand { get; set; }
        /// <summary>
        /// Credentials are saved after the session, so the new credentials Id is written into both
        /// the stored session and the working copy afterwards. UpdateGUI hides the OK banner, so
        /// the banner is shown only after that call.
        /// </summary>
        private void OnSaveSession(object passwords)
        {
            log.Debug("OnAddSession()");
            if (InputIsValid())
            {
                // A null result means no stored session has this Id, and SaveSession adds a new
                // one.
                var savedSession = SaveSession(MainWindow.AppViewModel.Sessions.FirstOrDefault(s => s.Id == EditedSession.Id));

                if (WantToSaveCredentials())
                {
                    SaveCredentials();
                    savedSession.CredentialsID = EditedCredentials.Id;
                    EditedSession.CredentialsID = EditedCredentials.Id;
                    // A fresh draft, so the next entry starts empty. The session now points at
                    // stored credentials, which keeps the form hidden.
                    EditedCredentials = new Credentials();
                }

                SessionListVm.SelectItem(savedSession);
                SessionListVm.ListUpdate();

                NewItem = false;
                UpdateGUI();
                // For a new session SaveSession has already refreshed the jump list once.
                JumpListManager.SetNewJumpList(MainWindow.AppViewModel.Sessions);

                OkValidationVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Copies the working session, clearing fields that don't apply to its type. For example,
        /// Telnet with a wait of 10 stores 10, while SSHv2 with 10 stores 0. The script Guid and
        /// logging are kept only for terminal types, and the trimmed remote directory only for
        /// file-transfer types. Id, LastTimeOpen and OpenCounter of an existing session are left
        /// unchanged.
        /// </summary>
        private Session SaveSession(Session foundedSession)
        {
            bool isTerminalSession = (ConnectionType == ConnectionTypeEnum.SSHv1 ||
                                      EditedSession.ConnectionType == ConnectionTypeEnum.SSHv2 ||
                                      EditedSession.ConnectionType == ConnectionTypeEnum.Telnet);

            bool isFtpSession = (EditedSession.ConnectionType == ConnectionTypeEnum.SCP ||
                                 EditedSession.ConnectionType == ConnectionTypeEnum.SFTP ||
                                 EditedSession.ConnectionType == ConnectionTypeEnum.FTP);

            if (foundedSession == null)
            {
                Session newSession = new Session
                {
                    Id = EditedSession.Id,
                    AuthenticateScript = isTerminalSession ? EditedSession.AuthenticateScript : Guid.Empty,
                    Authentication = EditedSession.Authentication,
                    Color = EditedSession.Color,
                    ConnectionType = EditedSession.ConnectionType,
                    Ip = EditedSession.Ip,
                    LastTimeOpen = EditedSession.LastTimeOpen,
                    OpenCounter = EditedSession.OpenCounter,
                    Port = EditedSession.Port,
                    SerialLine = EditedSession.SerialLine,
                    SessionName = EditedSession.SessionName,
                    Speed = EditedSession.Speed,
                    TelnetConnectionWaitSeconds = EditedSession.ConnectionType == ConnectionTypeEnum.Telnet ?
                        EditedSession.TelnetConnectionWaitSeconds : 0,
                    CredentialsID = EditedSession.CredentialsID,
                    LoggingEnabled = isTerminalSession && EditedSession.LoggingEnabled,
                    RemoteDirectory = isFtpSession ? EditedSession.RemoteDirectory?.Trim() : null
                };
                MainWindow.AppViewModel.Sessions.Add(newSession);
                JumpListManager.SetNewJumpList(MainWindow.AppViewModel.Sessions);
                return newSession;
            }

            foundedSession.AuthenticateScript = isTerminalSession ? EditedSession.AuthenticateScript : Guid.Empty;
            foundedSession.Authentication = EditedSession.Authentication;
            foundedSession.ConnectionType = EditedSession.ConnectionType;
            foundedSession.Ip = EditedSession.Ip;
            foundedSession.Port = EditedSession.Port;
            foundedSession.SerialLine = EditedSession.SerialLine;
            foundedSession.SessionName = EditedSession.SessionName;
            foundedSession.Speed = EditedSession.Speed;
            foundedSession.Color = EditedSession.Color;
            foundedSession.TelnetConnectionWaitSeconds = EditedSession.ConnectionType == ConnectionTypeEnum.Telnet ?
                EditedSession.TelnetConnectionWaitSeconds : 0;
            foundedSession.CredentialsID = EditedSession.CredentialsID;
            foundedSession.LoggingEnabled = isTerminalSession && EditedSession.LoggingEnabled;
            foundedSession.RemoteDirectory = isFtpSession ? EditedSession.RemoteDirectory?.Trim() : null;
            return foundedSession;
        }

        /// <summary>
        /// InputIsValid has already trimmed the name; it is trimmed again before the draft object
        /// itself is added to the shared collection.
        /// </summary>
        private void SaveCredentials()
        {
            EditedCredentials.CredentialsName = EditedCredentials.CredentialsName.Trim();
            mainWindow.AppViewModel.Credentials.Add(EditedCredentials);
        }

        /// <summary>
        /// Example: typing the user name "admin" with the create-new entry selected returns true.
        /// With existing credentials selected it returns false, and the draft is ignored.
        /// </summary>
        private bool WantToSaveCredentials()
        {
            return (!string.IsNullOrEmpty(UserName) ||
                    !string.IsNullOrEmpty(Password) ||
                    !string.IsNullOrEmpty(PrivateKeyPath) ||
                    !string.IsNullOrEmpty(Passphrase))
                    && CredentialsID == Guid.Empty;
        }

        private void PreFillSessionName()
        {
            string sessionName = "";
            int iterator = 1;

            sessionName = Ip + ":" + Port.ToString();

            while (!SessionNameIsNotExist(sessionName))
            {
                sessionName = Ip + ":" + Port.ToString() + " (" + iterator.ToString() + ")";
                iterator++;
            }

            SessionName = sessionName;
        }

        /// <summary>
        /// Exact, case-sensitive comparison against every stored session, including the one being
        /// edited.
        /// </summary>
        private bool SessionNameIsNotExist(string name)
        {
            return mainWindow.AppViewModel.Sessions.FirstOrDefault(s => s.SessionName == name) == null;
        }

        /// <summary>
        /// Every check runs and each sets or clears its own key. The result depends on the whole
        /// dictionary, so an error left by a property setter also blocks save.
        /// </summary>
        private bool InputIsValid()
        {
            log.Debug("InputIsValid()");

            // An empty name is filled in automatically instead of being reported as an error.
            SessionName = SessionName.Trim();
            if (string.IsNullOrEmpty(SessionName))
            {
                PreFillSessionName();
                RemoveError("SessionName");
            }
            else if (MainWindow.AppViewModel.Sessions.FirstOrDefault(s => s.SessionName == SessionName && s.Id != EditedSession.Id) != null)
            {
                AddError("SessionName", "Session name already exists");
            }
            else
            {
                RemoveError("SessionName");
            }

            // A credentials name is required only when the draft will actually be stored. Names
            // are compared with stored credentials other than the draft itself.
            if (WantToSaveCredentials())
            {
                CredentialsName = CredentialsName.Trim();
                if (string.IsNullOrEmpty(CredentialsName))
                {
                    AddError("CredentialsName", "Credentials name is required");
                }
                else if (CredentialsNameIsNotExist(CredentialsName))
                {
                    RemoveError("CredentialsName");
                }
                else
                {
                    AddError("CredentialsName", "Credentials name already exists");
                }
            }
            else
            {
                RemoveError("CredentialsName");
            }

            // UsePostAuthScriptCheck is already false for non-terminal types, so a script is
            // required only for SSH and Telnet with the box checked.
            if (UsePostAuthScriptCheck && ScriptId == Guid.Empty)
            {
                AddError("ScriptId", "Script is required");
            }
            else
            {
                RemoveError("ScriptId");
            }

            ValidateProperty("Ip", Ip);
            ValidateProperty("Port", Port);

            // NoFTProtocol is the placeholder shown when WinSCP is missing. The empty message only
            // marks the combo invalid and blocks save.
            if (ConnectionType == ConnectionTypeEnum.NoFTProtocol)
            {
                AddError("ConnectionType", "");
            }
            else
            {
                RemoveError("ConnectionType");
            }

            // A key path is optional, but when given the file must exist at save time.
            if (!string.IsNullOrEmpty(PrivateKeyPath))
            {
                if (System.IO.File.Exists(PrivateKeyPath))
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

            return !HasErrors;
        }

        /// <summary>
        /// Exact name comparison that excludes the draft's own Id.
        /// </summary>
        private bool CredentialsNameIsNotExist(string name)
        {
            return mainWindow.AppViewModel.Credentials.FirstOrDefault(c => c.CredentialsName == name && c.Id != EditedCredentials.Id) == null;
        }
        #endregion

        #region Cancel session

        public RelayCommand CancelCommand { get; set; }
        /// <summary>
        /// Edits are discarded by not copying them back; EditedSession was a copy all along. Needs
        /// SessionListVm from a previous show or create call.
        /// </summary>
        private void OnCancelSession()
        {
            log.Debug("OnCancelSession()");
            TitleBackground = Brushes.White;
            UpdateGUI(Visibility.Hidden);
            SessionListVm.UnSelectItem();
        }
        #endregion

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        /// <summary>
        /// Returns null for a property without an entry, meaning it has no errors.
        /// </summary>
        public System.Collections.IEnumerable GetErrors(string propertyName)
        {
            if (!errors.ContainsKey(propertyName))
                return null;

            return errors[propertyName];
        }

        /// <summary>
        /// Any key counts, including the ConnectionType entry whose message is empty.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return errors.Count > 0;
            }
        }

        /// <summary>
        /// One message list per property name. AddError replaces the list, and ValidateProperty
        /// replaces or removes it.
        /// </summary>
        private readonly Dictionary<string, List<String>> errors = new Dictionary<string, List<String>>();

        /// <summary>
        /// Runs the DataAnnotations attributes of the named property against the given value, not
        /// the property's current value. MemberName tells the validator which attributes to use.
        /// ErrorsChanged is raised whether or not the result changed.
        /// </summary>
        protected void ValidateProperty<T>(string propertyName, T value)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this);
            context.MemberName = propertyName;
            Validator.TryValidateProperty(value, context, results);

            if (results.Any())
            {
                errors[propertyName] = results.Select(r => r.ErrorMessage).ToList();
            }
            else
            {
                errors.Remove(propertyName);
            }

            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Replaces any existing messages for the property with this single one.
        /// </summary>
        protected void AddError(string propertyName, string error)
        {
            errors[propertyName] = new List<string> { error };

            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises ErrorsChanged even when there was no entry, so bound controls always re-query.
        /// </summary>
        protected void RemoveError(string propertyName)
        {
            errors.Remove(propertyName);

            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        #region Open key file

        public RelayCommand OpenKeyFileCommand { get; set; }

        /// <summary>
        /// A cancelled dialog leaves FileName empty, so the current path is kept.
        /// </summary>
        private void OnOpenKeyFile()
        {
            log.Debug("OnOpenKeyFile()");

            OpenFileDialog dialog = new OpenFileDialog();

            dialog.ShowDialog();

            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                PrivateKeyPath = dialog.FileName;
                NotifyPropertyChanged("PrivateKeyPath");
            }
        }
        #endregion

        #region Open script file
        /// <summary>
        /// Name-sorted snapshot of AllScripts, rebuilt by the handler attached in the MainWindow
        /// setter.
        /// </summary>
        public ObservableCollection<AuthenticateScript> Scripts { get; set; }

        public ObservableCollection<AuthenticateScript> AllScripts => MainWindow?.AppViewModel.AuthScripts;

        public RelayCommand OpenScriptFileCommand { get; set; }

        /// <summary>
        /// Reuses a known script whose path matches exactly. Otherwise it registers a new one with
        /// a fresh Guid and the file name as its name. Adding to AllScripts rebuilds Scripts
        /// through the MainWindow handler.
        /// </summary>
        private void OnOpenScriptFile()
        {
            log.Debug("OnOpenScriptFile()");

            OpenFileDialog dialog = new OpenFileDialog();

            dialog.ShowDialog();

            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                var script = AllScripts.FirstOrDefault(s => s.FilePath == dialog.FileName);

                if (script == null)
                {
                    script = new AuthenticateScript();
                    script.Id = Guid.NewGuid();
                    script.FilePath = dialog.FileName;
                    script.Name = dialog.SafeFileName;
                    AllScripts.Add(script);
                }

                ScriptId = script.Id;
            }
        }
        #endregion

        /// <summary>
        /// Clears every key that InputIsValid and the validating setters can set, so a newly shown
        /// form has no error marks.
        /// </summary>
        private void HideNotifications()
        {
            RemoveError("Ip");
            RemoveError("SessionName");
            RemoveError("Port");
            RemoveError("CredentialsName");
            RemoveError("ScriptId");
            RemoveError("PrivateKeyPath");
            RemoveError("ConnectionType");
            RemoveError("TelnetConnectionWaitSeconds");
        }

        /// <summary>
        /// The setter raises no notification; UpdateGUI and HideControl raise it.
        /// </summary>
        private bool controlVisible;
        public bool ControlVisible
        {
            get => controlVisible; set
            {
                controlVisible = value;
            }
        }


        public Visibility OkValidationVisibility
        {
            get
            {
                return okValidationVisibility;
            }
            set
            {
                okValidationVisibility = value;
                NotifyPropertyChanged("OkValidationVisibility");
            }
        }

        /// <summary>
        /// Most setters, and replacing EditedSession, raise no notifications, so this re-derives
        /// the checkbox states and re-raises every bound property. UpdateColorListVisibility can
        /// change SelectedColor, so it runs before SelectedColor is announced.
        /// </summary>
        public void UpdateGUI(Visibility controlVisibility = Visibility.Visible)
        {
            log.Debug("UpdateGUI(Visibility controlVisibility = Visibility.Visible)");

            ControlVisible = controlVisibility == Visibility.Visible;

            // Turns the script checkbox on when the session has a script; turning it off clears
            // ScriptId, which is already empty in that case.
            UpdateScriptControlsVisibility();
            UpdateColorListVisibility();

            NotifyPropertyChanged("Port");
            NotifyPropertyChanged("Ip");
            NotifyPropertyChanged("SessionName");
            NotifyPropertyChanged("ColorList");
            NotifyPropertyChanged("CredentialsID");
            NotifyPropertyChanged("ControlVisible");
            NotifyPropertyChanged("Scripts");
            NotifyPropertyChanged("ScriptId");
            NotifyPropertyChanged("NewItem");
            UpdateSelectedCredentials();
            UpdateSelectedConnectionType();
            NotifyPropertyChanged("SelectedColor");
            NotifyPropertyChanged("CredentialsList");

            NotifyPropertyChanged("TitleBackground");

            NotifyPropertyChanged("UserName");
            NotifyPropertyChanged("Password");
            NotifyPropertyChanged("PrivateKeyPath");
            NotifyPropertyChanged("Passphrase");
            NotifyPropertyChanged("CredentialsName");

            UpdateCredentialsControlsVisibility();

            NotifyPropertyChanged("TelnetConnectionWaitSeconds");
            NotifyPropertyChanged("LoggingEnabled");
            NotifyPropertyChanged("RemoteDirectory");

            OkValidationVisibility = Visibility.Collapsed;
        }

        public void HideControl()
        {
            log.Debug("HideControl()");
            ControlVisible = false;
            NotifyPropertyChanged("ControlVisible");
        }

        /// <summary>
        /// Null when no entry matches, for example before MainWindow is set and the list is filled.
        /// </summary>
        private void UpdateSelectedCredentials()
        {
            log.Debug("UpdateSelectedCredentials()");
            SelectedCredentials = CredentialsList.FirstOrDefault(c => c.TypeGuid == EditedSession.CredentialsID);

            NotifyPropertyChanged("SelectedCredentials");
        }

        private void UpdateSelectedConnectionType()
        {
            log.Debug("UpdateSelectedConnectionType()");
            SelectedConnectionType = ConnectionTypeList.FirstOrDefault(t => t.TypeEnum == EditedSession.ConnectionType);

            NotifyPropertyChanged("SelectedConnectionType");
        }

        public Visibility CredentialsFormVisible { get; set; }

        /// <summary>
        /// The draft form is shown only while the create-new entry is selected.
        /// </summary>
        private void UpdateCredentialsControlsVisibility()
        {
            CredentialsFormVisible = CredentialsID != Guid.Empty ? Visibility.Collapsed : Visibility.Visible;
            NotifyPropertyChanged("CredentialsFormVisible");
        }

        private void UpdateScriptControlsVisibility()
        {
            log.Debug("UpdateScriptControlsVisibility()");

            UsePostAuthScriptCheck = ScriptId != Guid.Empty;
        }

        private void UpdateColorListVisibility()
        {
            log.Debug("UpdateColorListVisibility()");
            // Checked only for a SolidColorBrush whose color differs from #FF176998, the
            // full-alpha form of the #176998 default. A null or default color unchecks it, and the
            // setter then assigns the default brush.
            SaveSessionColorCheck = SelectedColor is SolidColorBrush && ((SolidColorBrush)SelectedColor)?.Color != ((SolidColorBrush)new BrushConverter().ConvertFrom("#FF176998"))?.Color;
        }

        private bool saveSessionColorCheck;
        public bool SaveSessionColorCheck
        {
            get => saveSessionColorCheck;
            set
            {
                saveSessionColorCheck = value;

                // Unchecking discards any custom color by resetting to the default brush.
                if (!saveSessionColorCheck)
                {
                    SelectedColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#176998");
                }

                NotifyPropertyChanged("SaveSessionColorCheck");
            }
        }

        private bool usePostAuthScriptCheck;
        /// <summary>
        /// The getter is false for non-terminal types, while the stored flag keeps its value.
        /// Switching back to SSH or Telnet therefore restores the checkbox. Setting it false also
        /// clears ScriptId.
        /// </summary>
        public bool UsePostAuthScriptCheck
        {
            get
            {
                return (ConnectionType == ConnectionTypeEnum.SSHv1 ||
                        ConnectionType == ConnectionTypeEnum.SSHv2 ||
                        ConnectionType == ConnectionTypeEnum.Telnet) && usePostAuthScriptCheck;
            }
            set
            {
                usePostAuthScriptCheck = value;

                if (!value)
                {
                    ScriptId = Guid.Empty;
                }

                NotifyPropertyChanged("UsePostAuthScriptCheck");
            }
        }

        /// <summary>
        /// Rewrites the port only when it holds another protocol's standard port, so a custom port
        /// survives. Example: 22 becomes 23 for Telnet, but 2222 stays 2222. The default branch
        /// covers SSHv1, SSHv2, SCP, SFTP and NoFTProtocol.
        /// </summary>
        private void SetDefaultPort(ConnectionTypeEnum ConnectionType)
        {
            log.Debug("SetDefaultPort(ConnectionTypeEnum ConnectionType)");
            switch (ConnectionType)
            {
                case ConnectionTypeEnum.Telnet:
                    if (Port == 21 || Port == 22)
                    {
                        Port = 23;
                    }
                    break;
                case ConnectionTypeEnum.FTP:
                    if (Port == 22 || Port == 23)
                    {
                        Port = 21;
                    }
                    break;
                default:
                    if (Port == 21 || Port == 23)
                    {
                        Port = 22;
                    }
                    break;
            }

            NotifyPropertyChanged("Port");
        }

        /// <summary>
        /// Parameterless form for callers that are not event handlers.
        /// </summary>
        public void UpdateCredentialsList()
        {
            UpdateCredentialsList(null, new EventArgs());
        }
        /// <summary>
        /// Does nothing until MainWindow is set. Rebuilds the combo with the create-new entry
        /// first, then the stored credentials sorted by name. If the linked credentials are no
        /// longer stored, the session falls back to Guid.Empty, which shows the draft form.
        /// UpdateGUI keeps the current form visibility.
        /// </summary>
        public void UpdateCredentialsList(object sender, EventArgs args)
        {
            log.Debug("InitializeCredentialList()");

            if (MainWindow != null)
            {
                CredentialsList.Clear();
                CredentialsList.Add(new ComboBoxCredentials(Guid.Empty, CreateNewCredentialsString));
                foreach (Credentials credentials in MainWindow.AppViewModel.Credentials.OrderBy(x => x.CredentialsName))
                {
                    CredentialsList.Add(new ComboBoxCredentials(credentials.Id, credentials.CredentialsName));
                }

                if (MainWindow.AppViewModel.Credentials.FirstOrDefault(c => c.Id == CredentialsID) == null)
                {
                    CredentialsID = Guid.Empty;
                    SelectedCredentials = CredentialsList.FirstOrDefault();
                    NotifyPropertyChanged("SelectedCredentials");
                }

                NotifyPropertyChanged("CredentialsList");
                UpdateGUI(ControlVisible ? Visibility.Visible : Visibility.Hidden);
            }

        }

        /// <summary>
        /// Goes through the setters, so each field raises its own notification.
        /// </summary>
        private void CleanCredentialsControls()
        {
            UserName = "";
            Password = "";
            PrivateKeyPath = "";
            Passphrase = "";
            CredentialsName = "";
        }

        public RelayCommand HideNotificationCommand { get; set; }
        private void OnHideNotification()
        {
            OkValidationVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Built once, in the constructor. The three terminal types are always listed. The
        /// file-transfer types are listed only if the WinSCP files exist at that moment; otherwise
        /// a single NoFTProtocol placeholder offering a download takes their place.
        /// </summary>
        private void CreateConnectionTypeList()
        {
            log.Debug("CreateConnectionTypeList()");
            ConnectionTypeList = new ObservableCollection<ComboBoxConnectionType>()
            {
                new ComboBoxConnectionType(ConnectionTypeEnum.SSHv2, "SSHv2",""),
                new ComboBoxConnectionType(ConnectionTypeEnum.SSHv1, "SSHv1", ""),
                new ComboBoxConnectionType(ConnectionTypeEnum.Telnet, "Telnet", ""),
            };

            if (IsWinSCPDownloaded())
            {
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.SCP, "SCP", ""));
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.SFTP, "SFTP", ""));
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.FTP, "FTP", ""));
            }
            else
            {
                ConnectionTypeList.Add(new ComboBoxConnectionType(ConnectionTypeEnum.NoFTProtocol, "SCP/SFTP/FTP (not available yet)", "Download"));
            }
        }

        /// <summary>
        /// Both WinSCP.exe and WinSCPnet.dll must sit in the executing assembly's directory. The
        /// Uri round trip turns that directory into a local file path.
        /// </summary>
        private bool IsWinSCPDownloaded()
        {
            string assemblyDirectory = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).LocalPath;

            return
                File.Exists(Path.Combine(assemblyDirectory, "WinSCP.exe")) &&
                File.Exists(Path.Combine(assemblyDirectory, "WinSCPnet.dll"));
        }

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Logs each notification at debug level before raising it.
        /// </summary>
        private void NotifyPropertyChanged(String Property)
        {
            log.Debug("NotifyPropertyChanged(" + Property + ")");

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(Property));
            }
        }
        #endregion

    }
}
