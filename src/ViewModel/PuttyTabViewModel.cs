namespace VelmeVex.ViewModel
{
    using GalaSoft.MvvmLight.Command;
    using log4net;
    using VelmeVex.Model;
    using VelmeVex.Utilities;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.IO.Pipes;
    using System.Management;
    using System.Reflection;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;

    public class PuttyTabViewModel : TabBase
    {
        #region Logging

        private static readonly ILog log = LogManager
            .GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Fields

        private Win32.WinEventDelegate winEventDelegate = null;

        private IntPtr winEventHook;

        private int _exitCode;

        #endregion

        #region Properties

        private static string CurDir = new Uri(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).LocalPath;

        /// <summary>
        /// Putty file path
        /// </summary>
        private static string PuttyExe = Path.Combine(CurDir, "putty.exe");

        /// <summary>
        /// Pageant file path
        /// </summary>
        private static string PageantExe = Path.Combine(CurDir, "pageant.exe");

        /// <summary>
        /// Gets or sets the putty process
        /// </summary>
        private Process PuttyProcess { get; set; }

        /// <summary>
        /// Gets or sets the windows handle of the putty process
        /// </summary>
        public IntPtr PuttyAppWin { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether putty is started, if true, 
        /// the putty window will reconnect instead of starting a new one.
        /// </summary>
        private bool Created { get; set; }

        /// <summary>
        /// Gets the command line arguments for putty
        /// </summary>
        private string PuttyArgs { get; set; }

        /// <summary>
        /// PuTTY SSH keyboard interactive authentication
        /// </summary>
        private string PuttyPipe { get; set; }

        /// <summary>
        /// Password to pump via named pipe to keyboard interactive
        /// </summary>
        private string PuttyPasswordToPump { get; set; }

        /// <summary>
        /// Gets the command line arguments for pageant
        /// </summary>
        private string PageantArgs { get; }

        /// <summary>
        /// Gets a value indicating whether the timer is changing the foreground window
        /// </summary>
        private bool FocusingPutty { get; set; }

        private bool TelnetPassword
        {
            get
            {
                if (Session.ConnectionType == ConnectionTypeEnum.Telnet)
                {
                    return
                        !String.IsNullOrEmpty(this.Credentials?.Username) &&
                        !String.IsNullOrEmpty(this.Credentials?.Password);
                }

                return false;
            }
        }

        private bool TelnetScript
        {
            get
            {
                if (Session.ConnectionType == ConnectionTypeEnum.Telnet)
                {
                    return
                        !String.IsNullOrEmpty(this.AuthenticateScript?.FilePath);
                }

                return false;
            }
        }
        #endregion

        #region Public Properties

        public override bool ReconnectCommandVisible
        {
            get
            {
                return true;
            }
        }

        public override bool DuplicateTabCommandVisible
        {
            get
            {
                return !IsDisconnected;
            }
        }

        public override string WindowTitle
        {
            get
            {
                return TabName;
            }
        }
            

        public int ExitCode
        {
            get => _exitCode;
            set
            {
                _exitCode = value;

                switch (_exitCode)
                {
                    case 0:
                    {
                        ErrorMessage = "Graceful end (exit)!";
                        break;
                    }
                    case 1:
                    {
                        ErrorMessage = "Disconnect (host hard-reset)!";
                        break;
                    }
                    case 2:
                    {
                        ErrorMessage = "General fatal error!";
                        break;
                    }
                    case 3:
                    {
                        ErrorMessage = "Network (reboot)!";
                        break;
                    }
                    case 4:
                    {
                        ErrorMessage = "Fatal error!";
                        break;
                    }
                    case 5:
                    {
                        ErrorMessage = "Invalid hostname!";
                        break;
                    }
                    case 6:
                    {
                        ErrorMessage = "Invalid protocol!";
                        break;
                    }
                    default:
                    {
                        ErrorMessage = "Something bad happened.";
                        break;
                    }
                }
                RaisePropertyChanged(() => this.ErrorMessage);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the PuttyTabViewModel class.
        /// </summary>
        /// <param name="newSession">
        /// Selected session the user just right clicked to connect to.
        /// </param>
        public PuttyTabViewModel(
            MainWindow mainWindow, 
            Session newSession, 
            Credentials newCredentials,
            AuthenticateScript newScript,
            bool connectAsync) : base(mainWindow)
        {
            this.Session = newSession;
            this.Credentials = newCredentials;
            this.AuthenticateScript = newScript;

            this.OpenOverviewCommand = new RelayCommand(
                new Action(OpenOverview), 
                keepTargetAlive: false);

            this.PuttyArgs = this.BuildPuttyArguments(
                newSession, 
                newCredentials,
                newScript);

            if (newCredentials != null && 
                !String.IsNullOrEmpty(newCredentials.PrivateKeyPath))
            {
                if (File.Exists(newCredentials.PrivateKeyPath))
                {
                    this.PageantArgs = "\"" + newCredentials.PrivateKeyPath +
                        "\" -pass " + QuoteArgument(newCredentials.Passphrase);
                }
                else
                {
                    ConfirmationDialog dlgErr = new ConfirmationDialog(
                        this.MainWindow,
                        "Private key file '" +
                        newCredentials.PrivateKeyPath +
                        "' does not exist!", true)
                    { Topmost = true };
                    dlgErr.Focus();
                    dlgErr.ShowDialog();
                }
            }

            if (connectAsync)
            {
                Task.Run(new Action(() =>
                {
                    Connect();
                }));
            }
            else
            {
                Connect();
            }            

            this.ReconnectCommand = new RelayCommand(
                new Action(Reconnect), 
                keepTargetAlive: false);

            this.DuplicateTabCommand = new RelayCommand(
                new Action(DuplicateTab), 
                keepTargetAlive: false);

            this.Panel.Disposed += Panel_Disposed;
            this.Panel.Resize += Panel_Resize;
        }

        private string BuildPuttyArguments(
            Session newSession,
            Credentials newCredentials,
            AuthenticateScript newScript)
        {
            // String with format: username@ip
            string login = String.Empty;
            if (!String.IsNullOrEmpty(newCredentials?.Username))
            {
                login = " " + QuoteArgument(
                    newCredentials.Username + "@" + newSession.Ip);
            }
            else
            {
                login = " " + QuoteArgument(newSession.Ip);
            }

            // Port
            string argPort = " -P " + newSession.Port;

            // Password pipe arguments
            string argPwd = string.Empty;
            if (!String.IsNullOrEmpty(newCredentials?.Password))
            {
                // Setup the SSH password to be piped to SSH
                // keyboard interactive authentication
                if (Session.ConnectionType != ConnectionTypeEnum.Telnet)
                {
                    // The pipe name comes from a hash of the current UTC time, formatted in hex,
                    // and is passed to putty in place of the password; the real password is then
                    // written to the pipe of that name by PumpPassword.
                    this.PuttyPipe = DateTime.UtcNow
                        .ToString("MM/dd/yyyy hh:mm:ss.fff tt")
                        .GetHashCode()
                        .ToString("X");
                    // Only the pipe name goes on the command line; the password is kept in
                    // PuttyPasswordToPump.
                    argPwd = " -pw " + this.PuttyPipe;
                    this.PuttyPasswordToPump = newCredentials.Password;
                }
            }

            // RSA key file
            string argKeyFile = string.Empty;
            if (!String.IsNullOrEmpty(newCredentials?.PrivateKeyPath))
            {
                if (File.Exists(newCredentials.PrivateKeyPath))
                {
                    argKeyFile = " -i \"" + newCredentials.PrivateKeyPath + "\"";
                }
                else
                {
                    log.WarnFormat(
                        "Skipping private key '" +
                            newCredentials.PrivateKeyPath +
                            "' execution because the file does not exist.");
                }
            }

            string argScriptFile = string.Empty;
            // A script is added only when the session references one and the file exists;
            // otherwise the connection still starts without it.
            if (newSession.AuthenticateScript != Guid.Empty)
            {
                if (!String.IsNullOrEmpty(newScript?.FilePath))
                {
                    if (File.Exists(newScript.FilePath))
                    {
                        argScriptFile = " -t -m \"" + newScript.FilePath + "\"";
                    }
                    else
                    {
                        log.WarnFormat(
                            "Skipping script '" +
                            newScript.Name +
                            "' execution because the file '" +
                            newScript.FilePath +
                            "' does not exist.");
                    }
                }
            }

            // SSH1 or 2
            string argSshVersion = string.Empty;
            if (newSession.ConnectionType == ConnectionTypeEnum.SSHv1)
            {
                argSshVersion = " -1";
            }
            else if (newSession.ConnectionType == ConnectionTypeEnum.SSHv2)
            {
                argSshVersion = " -2";
            }

            // Session logging
            string argLog = string.Empty;
            if (newSession.LoggingEnabled)
            {
                string path = 
                    this.ValidatePath(
                        this.MainWindow.AppViewModel.LogsFolderDestination);
                // "HH" is the 24-hour clock, so sessions started 12 hours apart get different
                // stamps and log file names.
                string stamp = DateTime.Now.ToString(
                    "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                // The session name may contain characters that are illegal in file names; they
                // become underscores, e.g. "db:prod" becomes "db_prod_20240101093000.log".
                string file = 
                    this.ValidateFileName(
                        newSession.SessionName + "_" + stamp + ".log");
                string logFilePath = Path.Combine(path, file);

                // The -sessionlog argument is only added if the folder already exists; the folder
                // is never created here.
                if (Directory.Exists(path))
                {
                    argLog = " -sessionlog \"" + logFilePath + "\"";
                }
                else
                {
                    log.Warn(@"Skipping session logging because of " +
                        "non existing log folder destination '" + path + "'");
                }
            }

            // SSH
            switch (newSession.ConnectionType)
            {
                case ConnectionTypeEnum.SSHv1:
                case ConnectionTypeEnum.SSHv2:
                {
                    // Concatenate with whitespace as separator
                    return
                        "-ssh" +
                        argSshVersion +
                        login +
                        argPort +
                        argPwd +
                        argKeyFile +
                        argScriptFile +
                        argLog;
                }
                
                // Telnet gets only login, port and log arguments; password, key, script and SSH
                // version flags are never added for it.
                case ConnectionTypeEnum.Telnet:
                {

                    return
                        "-telnet" +
                        login +
                        argPort +
                        argLog;
                }
            }
            
            // Any other connection type yields null, which is then passed to Process.Start as the
            // argument string.
            return default(string);
        }

        /// <summary>
        /// Wraps a value in quotes so it is passed as a single command line
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // An empty or null value still yields a quoted empty pair, so the argument position is
            // kept rather than dropped.
            if (String.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            // Windows command-line quoting: backslashes are counted rather than copied, because
            // their meaning depends on what follows. Example: a\"b becomes "a\\\"b" (one backslash
            // before a quote becomes three) so it parses back to a\"b as one argument.
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // A run of n backslashes before a quote must become 2n+1: 2n yield n literal
                    // backslashes and the last one escapes the quote.
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are literal, so they are copied
                    // unchanged.
                    quoted.Append('\\', backslashes);
                }

                quoted.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them; without
            // this, a value ending in a backslash would escape the closing quote and swallow the
            // next argument.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private string ValidatePath(string path)
        {
            StringBuilder sanitized = new StringBuilder(path);
            char[] invalidPath = Path.GetInvalidPathChars();
            foreach (char c in invalidPath)
            {
                sanitized.Replace(c, '_');
            }
            return sanitized.ToString();
        }

        private string ValidateFileName(string fileName)
        {
            StringBuilder sanitized = new StringBuilder(fileName);
            char[] invalidFile = Path.GetInvalidFileNameChars();
            foreach (char c in invalidFile)
            {
                sanitized.Replace(c, '_');
            }
            return sanitized.ToString();
        }

        /// <summary>
        /// Connect to telnet server and populate username and password
        /// </summary>
        private void Connect()
        {
            // Created makes a second Connect skip process start and window embedding while
            // Disconnect has not reset it; the exit watcher below is still started on every call,
            // unless putty failed to start.
            if (!Created)
            {
                Created = true;
                State = ConnectionState.Connecting;

                // Pageant runs before putty so the key is already loaded in the agent when putty
                // authenticates.
                if (this.Credentials != null &&
                    !String.IsNullOrEmpty(this.Credentials.Passphrase))
                {
                    this.StartPageant();
                }

                this.StartPutty();

                // A failed start, which StartPutty has logged, leaves no process to embed, hook or
                // watch, so the tab shows as disconnected and can be reconnected.
                if (this.PuttyProcess == null)
                {
                    State = ConnectionState.Disconnected;
                    return;
                }

                // Embedding must follow StartPutty, since it needs PuttyAppWin from the started
                // process.
                this.ShowTerminalInMainWindow();

                // Typing the telnet password needs the embedded window to be in the foreground, so
                // it follows embedding.
                if (TelnetPassword)
                {
                    this.TypeTelnetPasswordAndScript();
                }

                // Register
                this.MainWindow?.
                    Dispatcher?.
                    Invoke(new Action(this.RegisterWindowsEventHook));
            }

            State = ConnectionState.Connected;

            // The watcher blocks on WaitForExit on its own task, so the exit code and Disconnected
            // state are set off the calling thread. It keeps the process of this call, since a
            // reconnect replaces PuttyProcess; Disconnect turns events off before its deliberate
            // kill, and the tab's state then belongs to the new connection.
            Process process = this.PuttyProcess;
            new Task(() =>
            {
                process.WaitForExit();
                if (!process.EnableRaisingEvents)
                {
                    return;
                }
                this.ExitCode = process.ExitCode;
                State = ConnectionState.Disconnected;
                base.ProcessExited(this);
            }).Start();
        }

        private void PumpPassword()
        {
            if (String.IsNullOrEmpty(PuttyPipe) ||
                Session.ConnectionType == ConnectionTypeEnum.Telnet)
            {
                // Return
                return;
            }

            var pipeDirection = PipeDirection.InOut;
            var pipeOptions = PipeOptions.None;

            try
            {
                using (NamedPipeClientStream nps = new NamedPipeClientStream(
                    ".", this.PuttyPipe, pipeDirection, pipeOptions))
                {
                    // Connect waits up to 60 seconds for putty to create the pipe; if putty fails
                    // to connect or never opens the pipe, the TimeoutException ends the wait.
                    nps.Connect(60000);

                    using (var sw = new StreamWriter(nps))
                    {
                        // Disposing the writer flushes the password and closes the pipe, which
                        // ends the transfer.
                        sw.Write(this.PuttyPasswordToPump);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // The exception is rethrown after printing, so StartPutty's catch logs it and the
                // window is never obtained.
                throw;
            }
        }

        private void StartPutty()
        {
            try
            {
                // Debug
                log.DebugFormat("Starting process: {0}", 
                    PuttyExe);

                PuttyProcess = Process.Start(
                    PuttyExe, this.PuttyArgs);

                // This StartInfo is set after the process has already started, so the hidden
                // window style has no effect on the running putty.
                ProcessStartInfo info = new ProcessStartInfo();

                if (Session.ConnectionType != ConnectionTypeEnum.Telnet)
                {
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                }

                PuttyProcess.StartInfo = info;

                if (this.PuttyProcess != null)
                {
                    // Debug
                    log.Debug("New Putty process: " + 
                        this.PuttyProcess.Id);

                    this.PuttyProcess.EnableRaisingEvents = true;
                    this.PuttyProcess.Exited += this.PuttyProcess_Exited;
                    this.PuttyProcessID = this.PuttyProcess.Id;

                    // The password is pumped before waiting for input idle, because putty may wait
                    // on the pipe before its window is ready.
                    this.PumpPassword();

                    // MainWindowHandle is read only after input idle, since before that the window
                    // may not exist and the handle would be zero.
                    this.PuttyProcess.WaitForInputIdle();

                    this.PuttyAppWin = PuttyProcess.MainWindowHandle;
                    this.RaisePropertyChanged(() => this.PuttyAppWin);
                }
                else
                {
                    log.Error("Unable to start Putty.");
                }
            }
            catch (Exception ex)
            {
                log.Error("Connect failed", ex);
            }
        }

        private void StartPageant()
        {
            try
            {
                // Debug
                log.Debug("Starting pageant: " + 
                    PageantExe);

                // PageantArgs stays null when the key file was missing in the constructor, so
                // pageant then starts without a key.
                PageantProcess = Process.Start(
                    PageantExe, this.PageantArgs);

                if (this.PageantProcess != null)
                {
                    // Debug
                    log.Debug("New pageant process: " + 
                        this.PageantProcess.Id);

                    this.PageantProcessID = this.PageantProcess.Id;
                    this.PageantProcess.WaitForInputIdle();
                }
            }
            catch (Exception ex)
            {
                log.Error("Connect failed", ex);
            }
        }

        private void RegisterWindowsEventHook()
        {
            // Setup Windows event handling on this thread
            uint captureStartEvent = (uint)Win32.WinEvents.EVENT_SYSTEM_CAPTURESTART;

            // A reconnect registers again, so the hook of the previous putty process is removed
            // first; this runs on the dispatcher thread, which set that hook.
            if (this.winEventHook != IntPtr.Zero)
            {
                Win32.UnhookWinEvent(this.winEventHook);
            }

            // Setup Windows event handling
            this.winEventDelegate = new Win32.WinEventDelegate(this.WinEventProc);

            // Set window event hook for PuTTY app
            this.winEventHook = Win32.SetWinEventHook(
                captureStartEvent, captureStartEvent, 
                IntPtr.Zero, 
                this.winEventDelegate, 
                (uint)PuttyProcess.Id, 
                0, 
                0);
        }

        private void ShowTerminalInMainWindow()
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                try
                {
                    // Reparenting putty's window into the panel is what makes the terminal appear
                    // inside the tab.
                    Win32.SetParent(
                        PuttyAppWin,
                        Panel.Handle
                        );

                    Win32.ShowWindow(
                        PuttyAppWin,
                        Win32.WindowShowStyle.ShowMaximized
                        );

                    // Remove the border and the sizing frame
                    long style = Win32.GetWindowLong(
                        PuttyAppWin, 
                        Win32.GWL_STYLE);

                    // WS_BORDER | WS_THICKFRAME
                    style &= ~0x00840000L;

                    Win32.SetWindowLong(PuttyAppWin, Win32.GWL_STYLE, 
                        style);

                    // Account for main window DPI scaling needings
                    float scalingFactor = Win32.GetScalingFactor(
                                                PuttyAppWin);

                    // Debugging
                    log.Info(String.Format("Scale factor = {0}", 
                        scalingFactor));

                    W32Rect rectangle;

                    if (Win32.GetWindowRect(PuttyAppWin, out rectangle))
                    {
                        // The 18 and 20 pixels trimmed from the window rectangle shrink the window
                        // after its frame is removed.
                        var width = rectangle.Right - rectangle.Left - 18;
                        var height = rectangle.Bottom - rectangle.Top - 20;
                        
                        // Debugging
                        log.Info(String.Format(
                            "Width = {0}, Height = {1}, ", 
                            width, height));

                        Win32.MoveWindow(PuttyAppWin, 0, 0, width, 
                            height, 
                            true);
                    }

                    Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            // Account for main window DPI scaling needings
                            float panelScalingFactor = Win32.GetScalingFactor(
                                                        PuttyAppWin);

                            // Avoid a 0 division error
                            if (panelScalingFactor == 0f)
                            {
                                panelScalingFactor = 1F;
                            }

                            Win32.SetWindowPos(
                                PuttyAppWin,
                                IntPtr.Zero,
                                0,
                                0,
                                (int)(Panel.Width * panelScalingFactor),
                                (int)(Panel.Height * panelScalingFactor),
                                0
                                );
                        }
                    ));
                }
                catch (Exception ex)
                {
                    log.Error(String.Format(
                        "Show terminal failed, {0}", ex));
                }
            }));
        }

        private void Disconnect()
        {
            if (Created)
            {
                // Destroy Putty process
                if (this.PuttyProcess != null)
                {
                    // Turning off events first stops a deliberate kill from firing the exit
                    // handler.
                    this.PuttyProcess.EnableRaisingEvents = false;

                    // Check if the process has already ended itself,
                    // kill it if not
                    if (!this.PuttyProcess.HasExited)
                    {
                        this.PuttyProcess.Kill();
                        // The id is cleared after a kill so the fallback below does not try to
                        // kill the same id again.
                        this.PuttyProcessID = 0;
                    }
                }

                // Kill process if it's still active
                if (this.PuttyProcessID > 0)
                {
                    ProcessHelper.KillProcess(this.PuttyProcessID);
                    this.PuttyProcessID = 0;
                }
                // Resetting Created and the process lets the next Connect start and embed a new
                // putty process, and a start that fails leaves no old process behind.
                this.PuttyProcess = null;
                Created = false;
            }
        }

        /// <summary>
        /// Disconnects from the telnet session, clears the current console 
        /// buffer, and attempts to reconnect by creating a new telnet
        /// connection.
        /// </summary>
        public void Reconnect()
        {
            // Reconnect runs off the UI thread because killing, restarting and waiting for putty
            // all block.
            Task.Run(new Action(() =>
            {
                this.Disconnect();
                // Arguments are rebuilt so a reconnect gets a fresh pipe name and a new log file
                // stamp.
                this.PuttyArgs = 
                    this.BuildPuttyArguments(
                        this.Session, this.Credentials, this.AuthenticateScript);
                this.Connect();
                this.ResetUnderlineColor(this);
            }));
        }

        public void DuplicateTab()
        {
            // Debug
            log.Debug($"Duplicating tab {this}");

            PuttyTabViewModel tabNew = this.MainWindow.VmMainWindow
                .CreatePuttyTab(this.Session, this.Credentials, 
                                this.AuthenticateScript, this.MainWindow, true);

            // The new tab is removed from the window when its putty process exits.
            tabNew.PuttyProcessExited += 
                this.MainWindow.VmMainWindow.RemoveTabWithExitedProcess;

            var mainWindowBase = this.MainWindow.DataContext as MainWindowBase;
            if (mainWindowBase != null)
            {
                mainWindowBase.ItemCollection.Add(tabNew);
                mainWindowBase.SelectedTab = tabNew;
            }
        }

        /// <summary>
        /// Types the telnet password and optionally executes the script 
        /// with SendInput API
        /// </summary>
        private void TypeTelnetPasswordAndScript()
        {
            this.State = ConnectionState.Connecting;

            this.MainWindow.Dispatcher.Invoke(() =>
            {
                // Set cursor
                Cursor waitCursor = Cursors.Wait;

                Mouse.OverrideCursor = waitCursor;

                return waitCursor;
            });

            try
            {
                this.TypeTelnetPassword();
                this.TypeTelnetScript();
            }
            catch (Exception ex)
            {
                log.Error(
                    "Error typing telnet password/script.", ex);
            }
            finally
            {
                this.MainWindow.Dispatcher.Invoke<Cursor>(() =>
                {
                    // Revert cursor
                    Mouse.OverrideCursor = null;

                    return null;
                });

                this.State = ConnectionState.Connected;
            }
        }

        private void TypeTelnetPassword()
        {
            if (this.TelnetPassword)
            {
                log.Debug("Typing telnet password...");
                // The wait gives the telnet server time to show its prompt before typing.
                Thread.Sleep(TimeSpan.FromSeconds(
                    this.Session.TelnetConnectionWaitSeconds));

                // Keys are sent only when putty has focus, since SendInput types into whatever
                // window is in the foreground.
                if (PuttyAppWin == Win32.GetForegroundWindow())
                {
                    // Send password using Send Input
                    new SendInputHelper().TypeAndEnter(
                        this.Credentials.Password);
                }

            }
        }

        private void TypeTelnetScript()
        {
            if (this.TelnetScript)
            {
                log.Debug("Typing telnet script...");
                // Here because the ForegroundWindow check was 
                // failing out when Thread.Sleep happened before
                Thread.Sleep(TimeSpan.FromSeconds(
                    this.Session.TelnetConnectionWaitSeconds));

                if (PuttyAppWin == Win32.GetForegroundWindow())
                {
                    // The whole script file is typed as one block followed by Enter.
                    var file = File.ReadAllText(
                        this.AuthenticateScript.FilePath);

                    new SendInputHelper().TypeAndEnter(file);
                }
            }
        }

        #region Events

        private void Panel_Disposed(object sender, EventArgs e)
        {
            this.Cleanup();
        }

        /// <summary>
        /// Keeps the embedded putty window the size of the panel as the window or tab is resized.
        /// </summary>
        private void Panel_Resize(object sender, EventArgs e)
        {
            if (PuttyAppWin != IntPtr.Zero)
            {
                Win32.MoveWindow(PuttyAppWin, 0, 0, Panel.ClientSize.Width,
                    Panel.ClientSize.Height, true);
            }
        }

        /// <summary>
        /// Two event hooks allow notification of events in a process, 
        /// in a thread, or on the system. One hooks a single event type; 
        /// the other hooks a range of event types. When an event occurs, 
        /// the system sends notifications to the callback function. 
        /// The callback function performs any server-side processing 
        /// before the system dispatches the event to the destination 
        /// application.
        /// </summary>
        /// <param name="hWinEventHook">
        /// Handle to an event hook function.
        /// </param>
        /// <param name="eventType">
        /// Specifies the event that occurred. This value is one of the 
        /// event constants.
        /// </param>
        /// <param name="hwnd">
        /// Handle to the window that generates the event, or NULL if no 
        /// window is associated with the event. For example, the mouse 
        /// pointer is not associated with a window.
        /// </param>
        /// <param name="idObject">
        /// Identifies the object associated with the event. This is one 
        /// of the object identifiers or a custom object ID.
        /// </param>
        /// <param name="idChild">
        /// Identifies whether the event was triggered by an object or a 
        /// child element of the object. If this value is CHILDID_SELF, 
        /// the event was triggered by the object; otherwise, this value 
        /// is the child ID of the element that triggered the event.
        /// </param>
        /// <param name="dwEventThread">
        /// Specifies the ID of the thread that generated the event. This 
        /// is 0 for user and system events, or a nonzero value for 
        /// object and child events.
        /// </param>
        /// <param name="dwmsEventTime">
        /// Specifies the time, in milliseconds, that the event was 
        /// generated. This time is derived from the same source as 
        /// GetTickCount and QueryPerformanceCounter.
        /// </param>
        private void WinEventProc(
            IntPtr hWinEventHook,
            uint eventType,
            IntPtr hwnd,
            int idObject,
            int idChild,
            uint dwEventThread,
            uint dwmsEventTime)
        {
            // Limit processing to specific PuTTY window
            if (this.PuttyAppWin != hwnd)
            {
                return;
            }

            // Debug
            log.Debug((Win32.WinEvents)eventType);

            switch ((Win32.WinEvents)eventType)
            {
                // A mouse capture in the terminal brings the main window to the front, since the
                // embedded window cannot activate it.
                case Win32.WinEvents.EVENT_SYSTEM_CAPTURESTART:
                {
                    ActivateMainWindow();
                    break;
                }
            };
        }

        protected override void ActivateTab()
        {
            this.ResetUnderlineColor(this);

            FocusPutty();
        }

        private void FocusPutty()
        {
            log.Debug("Focusing PuTTY...");

            // Focus is skipped when there is no window yet or putty is already in front.
            if ((PuttyAppWin != IntPtr.Zero) && 
                PuttyAppWin != Win32.GetForegroundWindow())
            {
                bool success = Win32.SetForegroundWindow(PuttyAppWin);

                if (!success)
                {
                    log.Warn("Unable to activate PuTTY.");
                    return;
                }

                FlashWindow.Stop(PuttyAppWin);
            }
        }

        private void ActivateMainWindow()
        {
            log.Debug("Activating MainWindow...");

            // Setting and clearing Topmost around Activate forces the main window in front of
            // other windows.
            this.MainWindow.Topmost = true;
            this.MainWindow.Activate();
            this.MainWindow.Topmost = false;
            FlashWindow.Stop(this.MainWindow.Handle);
        }

        public override void Cleanup()
        {
            // Unregister
            if (this.winEventHook != IntPtr.Zero)
            {
                // Unhooking is required before the tab goes away, or the callback could run on a
                // disposed view model.
                Win32.UnhookWinEvent(this.winEventHook);
                this.winEventHook = IntPtr.Zero;
            }

            base.Cleanup();
        }

        #endregion

        public RelayCommand OpenOverviewCommand
        {
            get; 
            set;
        }

        private void OpenOverview()
        {
            var mainWindowBase = this.MainWindow.DataContext as MainWindowBase;

            // IndexOf returns -1 if this tab is no longer in the collection, and the indexer then
            // throws.
            int index = mainWindowBase.ItemCollection.IndexOf(this);

            var replacement = new OverviewTabViewModel(mainWindow: this.MainWindow)
            {
                TabName = "Overview",
                TabNumber = this.TabNumber
            };

            // The overview replaces this tab in place, keeping its position and tab number.
            mainWindowBase.ItemCollection[index] = replacement;
            mainWindowBase.SelectedTab = replacement;
        }

        #endregion
    }
}
