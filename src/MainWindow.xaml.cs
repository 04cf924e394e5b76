using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using log4net;
using VelmeVex.Model;
using VelmeVex.ViewModel;

namespace VelmeVex
{
    /// <summary>
    /// A main window: a menu and the tab strip. Every window of the program shares one
    /// AppViewModel; each has its own MainWindowViewModel, which is also its DataContext.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Options options;

        public MainWindow(AppViewModel appViewModel, Options options)
        {
            log.Debug("MainWindow(AppViewModel appViewModel, Options options)");
            InitializeComponent();

            // The view model reads the shared lists through AppViewModel, so it is set first.
            AppViewModel = appViewModel;

            // Only the first window imports the autosave file; later windows share what it loaded.
            VmMainWindow = new MainWindowViewModel(this, App.mainWindows.Count == 0);
            DataContext = VmMainWindow;

            // App creates the hot keys before the first window; the menu's key labels are read
            // again whenever the settings switch turns them on or off.
            App.hotKeys.PropertyChanged += HotKeys_PropertyChanged;

            // The command line is acted on once the window is shown, so nothing starts while the
            // licence is not accepted (App then never shows the window).
            this.options = options;
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= MainWindow_Loaded;
            ProcessCommandLineArguments(options);

            // A new window with no tabs gets the overview tab so it never opens empty.
            if (VmMainWindow.ItemCollection.Count == 0) VmMainWindow.AddOverviewTab();
        }

        public AppViewModel AppViewModel { get; set; }

        public MainWindowViewModel VmMainWindow { get; set; }

        /// <summary>
        /// The window's Win32 handle; IntPtr.Zero until the window has been shown.
        /// </summary>
        public IntPtr Handle { get; private set; }

        public bool IsWindowClosed { get; private set; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Handle = new WindowInteropHelper(this).Handle;
            VmMainWindow.RegisterWindowResizeEvent();
        }

        private void HotKeys_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Dispatcher.Invoke(new Action(RefreshHotKeyLabels));
        }

        private void RefreshHotKeyLabels()
        {
            VmMainWindow.RaisePropertyChanged(nameof(MainWindowViewModel.CtrlT));
            VmMainWindow.RaisePropertyChanged(nameof(MainWindowViewModel.CtrlN));
            VmMainWindow.RaisePropertyChanged(nameof(MainWindowViewModel.CtrlS));
            VmMainWindow.RaisePropertyChanged(nameof(MainWindowViewModel.CtrlE));
            VmMainWindow.RaisePropertyChanged(nameof(MainWindowViewModel.AltF4));
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            log.Debug("OnClosing()");
            base.OnClosing(e);
            if (!e.Cancel)
            {
                VmMainWindow.SaveSessions();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            log.Debug("OnClosed()");
            IsWindowClosed = true;

            App.hotKeys.PropertyChanged -= HotKeys_PropertyChanged;

            // Removing a tab runs its Cleanup. The terminals' processes are left to App, which ends
            // them when the program exits.
            foreach (var tab in VmMainWindow.ItemCollection.ToList())
            {
                VmMainWindow.CloseTabNoKillCommand.Execute(tab);
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Opens another main window on the same AppViewModel, with an overview tab.
        /// </summary>
        public void CreateNewMainWindow()
        {
            log.Debug("CreateNewMainWindow()");
            var window = new MainWindow(AppViewModel, new Options());
            App.mainWindows.Add(window);
            window.Show();
        }

        /// <summary>
        /// Opens what the command line asks: the saved sessions named by -i, or else a new session
        /// made from a protocol flag and -h. Called once the window is shown and, on a pipe thread,
        /// with the arguments of a second start; the work is done on this window's thread.
        /// </summary>
        public void ProcessCommandLineArguments(Options opts)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (opts.SessionIDs != null && opts.SessionIDs.Any())
                {
                    OpenSavedSessions(opts);
                }
                else if (!string.IsNullOrEmpty(opts.Hostname) && TryGetConnectionType(opts, out ConnectionTypeEnum connectionType, out int defaultPort))
                {
                    OpenNewSession(opts, connectionType, defaultPort);
                }

                BringToFront();
            }));
        }

        private void OpenSavedSessions(Options opts)
        {
            bool opened = false;

            foreach (string id in opts.SessionIDs)
            {
                var session = AppViewModel.Sessions.FirstOrDefault(s => string.Equals(s.Id.ToString(), id, StringComparison.OrdinalIgnoreCase));
                if (session == null)
                {
                    log.Info($"No saved session has the id {id}");
                    continue;
                }

                // Each session gets a tab of its own, so a tab that is already open stays.
                VmMainWindow.AddNewTab(OverviewTabViewModel.CreateSessionTab(this, session));
                opened = true;
            }

            if (opened)
            {
                VmMainWindow.fromJumpList = true;
            }
        }

        private void OpenNewSession(Options opts, ConnectionTypeEnum connectionType, int defaultPort)
        {
            int port = opts.Port == 0 ? defaultPort : opts.Port;

            var session = new Session
            {
                Ip = opts.Hostname,
                Port = port,
                ConnectionType = connectionType,
                SessionName = string.IsNullOrEmpty(opts.SessionName) ? $"{opts.Hostname}:{port}" : opts.SessionName,
                RemoteDirectory = opts.RemoteDirectory,
                LoggingEnabled = opts.LogEnabled
            };

            Credentials credentials = null;
            if (!string.IsNullOrEmpty(opts.Username) || !string.IsNullOrEmpty(opts.Password) ||
                !string.IsNullOrEmpty(opts.PrivKey) || !string.IsNullOrEmpty(opts.Passphrase))
            {
                credentials = new Credentials
                {
                    CredentialsName = string.IsNullOrEmpty(opts.Username) ? opts.Hostname : opts.Username + "@" + opts.Hostname,
                    Username = opts.Username,
                    Password = opts.Password,
                    PrivateKeyPath = opts.PrivKey,
                    Passphrase = opts.Passphrase
                };
                session.CredentialsID = credentials.Id;
            }

            AuthenticateScript script = null;
            if (!string.IsNullOrEmpty(opts.Script))
            {
                script = new AuthenticateScript
                {
                    Id = Guid.NewGuid(),
                    Name = Path.GetFileName(opts.Script),
                    FilePath = opts.Script
                };
                session.AuthenticateScript = script.Id;
            }

            // Opens the tab for its type in a tab of its own; the session is not saved.
            VmMainWindow.AddNewTab(VmMainWindow.CreateSessionTab(session, credentials, script));
        }

        /// <summary>
        /// The first protocol flag given wins; the default port is the protocol's well-known one.
        /// </summary>
        private static bool TryGetConnectionType(Options opts, out ConnectionTypeEnum connectionType, out int defaultPort)
        {
            defaultPort = 22;
            connectionType = ConnectionTypeEnum.SSHv2;

            if (opts.Ssh)
            {
                connectionType = ConnectionTypeEnum.SSHv2;
            }
            else if (opts.Ssh1)
            {
                connectionType = ConnectionTypeEnum.SSHv1;
            }
            else if (opts.Telnet)
            {
                connectionType = ConnectionTypeEnum.Telnet;
                defaultPort = 23;
            }
            else if (opts.Scp)
            {
                connectionType = ConnectionTypeEnum.SCP;
            }
            else if (opts.Sftp)
            {
                connectionType = ConnectionTypeEnum.SFTP;
            }
            else if (opts.Ftp)
            {
                connectionType = ConnectionTypeEnum.FTP;
                defaultPort = 21;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Brings a shown window forward, e.g. when a second start handed its arguments over.
        /// </summary>
        private void BringToFront()
        {
            if (!IsVisible)
            {
                return;
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            // Another process had the foreground; going topmost for a moment lifts the window
            // above it.
            Topmost = true;
            Topmost = false;
        }
    }
}
