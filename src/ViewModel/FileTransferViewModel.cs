/*
 * A tab view model for a two-pane file manager. One pane browses the local machine's drives and
 * folders; the other browses a remote host through a WinSCP session opened from the tab's
 * connection settings and credentials. The constructor checks that WinSCP.exe and WinSCPnet.dll
 * sit beside the running assembly, then calls Connect, which opens the browsing session, shows the
 * local drives and lists the remote start directory. Bound commands for focus, double-click,
 * Enter, Backspace, view, copy, new directory and delete act on whichever pane is active and
 * reload its listing. Copies go into a queue shared under copyLock and are drained by one
 * background loop that uses its own WinSCP session.
 */
using GalaSoft.MvvmLight.Command;
using VelmeVex.Model;
using VelmeVex.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WinSCP;

namespace VelmeVex.ViewModel
{
    /// <summary>
    /// Much of the remote work runs inside Task.Run, so these property setters and change
    /// notifications are raised from background threads as well as from the UI thread.
    /// </summary>
    public class FileTransferViewModel : TabBase, INotifyPropertyChanged
    {

        /// <summary>
        /// Logger for the declaring type; it receives session output and the errors that handlers
        /// swallow.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Single flag behind both IsLocalActive and IsRemoteActive; true means the local pane is
        /// the source for view, copy, new directory and delete.
        /// </summary>
        private bool isLocalActive = true;
        private bool displayReconnect = true;
        /// <summary>
        /// Selections are assigned from outside; OnCopy, OnDelete and OnView read one of them
        /// depending on IsLocalActive.
        /// </summary>
        public List<FileTransferItem> RemoteFilesSelected { get; set; }
        public List<FileTransferItem> LocalFilesSelected { get; set; }
        public override bool ReconnectCommandVisible => true;
        public override bool DuplicateTabCommandVisible => !IsDisconnected;
        private ObservableCollection<FileTransferItem> remoteFileName;
        private ObservableCollection<FileTransferItem> localFileName;
        private string activeCollection = "LocalFiles";
        /// <summary>
        /// Long-lived session used for listing, creating remote directories and downloading files
        /// for viewing; each Connect replaces it.
        /// </summary>
        private WinSCP.Session winsession;
        /// <summary>
        /// Session of the copy loop that is currently running; ShowOverrideDialog also transfers
        /// through it.
        /// </summary>
        private WinSCP.Session copyWinsession;
        /// <summary>
        /// Each Connect creates a new queue. OnCopy and CopyAll fill it, and the copy loop drains
        /// it.
        /// </summary>
        private Queue<ItemToCopy> itemsToCopy;
        // Guards itemsToCopy and isCopying, which the copy loop shares with the threads that queue items.
        private readonly object copyLock = new object();
        /// <summary>
        /// True while a copy loop is running; OnCopy starts a new loop only when this is false.
        /// </summary>
        private bool isCopying;
        /// <summary>
        /// Percent values from 0 to 100, set by the session's FileTransferProgress handler.
        /// </summary>
        private int progressValue;
        private int progressTotalValue;
        private string progressCopyText;
        private System.Windows.Visibility progressBarVisibility = System.Windows.Visibility.Collapsed;
        private bool isLibraryMissing;
        /// <summary>
        /// Set while a remote listing is in flight, so LoadRemoteFiles can drop overlapping
        /// requests.
        /// </summary>
        private bool isRemoteBusy;
        public ObservableCollection<FileTransferItem> RemoteFileName
        {
            get { return remoteFileName; }
            set
            {
                remoteFileName = value;
                RaisePropertyChanged("RemoteFileName");
            }
        }

        public ObservableCollection<FileTransferItem> LocalFileName
        {
            get { return localFileName; }
            set
            {
                localFileName = value;
                RaisePropertyChanged("LocalFileName");
            }
        }

        public string ProgressCopyText
        {
            // The getter prepends a fixed prefix. Setting "a.txt" reads back as "Copying item/s
            // from a.txt", and an empty value leaves the prefix alone.
            get { return "Copying item/s from " + progressCopyText; }
            set
            {
                progressCopyText = value;
                RaisePropertyChanged("ProgressCopyText");
            }
        }

        public int ProgressValue
        {
            get { return progressValue; }
            set
            {
                progressValue = value;
                RaisePropertyChanged("ProgressValue");
            }
        }

        public int ProgressTotalValue
        {
            get { return progressTotalValue; }
            set
            {
                progressTotalValue = value;
                RaisePropertyChanged("ProgressTotalValue");
            }
        }

        public System.Windows.Visibility ProgressBarVisibility
        {
            get { return progressBarVisibility; }
            set
            {
                progressBarVisibility = value;
                RaisePropertyChanged("ProgressBarVisibility");
            }
        }

        /// <summary>
        /// Both names are raised because IsRemoteActive is the inverse of the same field.
        /// </summary>
        public bool IsLocalActive
        {
            get { return isLocalActive; }
            set
            {
                isLocalActive = value;
                RaisePropertyChanged("IsLocalActive");
                RaisePropertyChanged("IsRemoteActive");
            }
        }

        public bool IsRemoteActive
        {
            get { return !isLocalActive; }
            set
            {
                isLocalActive = !value;
                RaisePropertyChanged("IsRemoteActive");
                RaisePropertyChanged("IsLocalActive");
            }
        }

        public bool IsRemoteBusy
        {
            get { return isRemoteBusy; }
            set
            {
                isRemoteBusy = value;
                RaisePropertyChanged("IsRemoteBusy");
            }
        }

        /// <summary>
        /// Setting this to true forces DisplayReconnect to false. The two setters call each other
        /// only when the new value is true, and each sets the other to false, so the call chain
        /// stops after one step.
        /// </summary>
        public bool IsLibraryMissing
        {
            get { return isLibraryMissing; }
            set
            {
                isLibraryMissing = value;
                if (value)
                    DisplayReconnect = !value;
                RaisePropertyChanged("IsLibraryMissing");
                RaisePropertyChanged("DisplayReconnect");
            }
        }

        /// <summary>
        /// Setting this to true clears IsLibraryMissing. Setting it to false leaves
        /// IsLibraryMissing unchanged, which OpenSession uses to hide reconnect after an
        /// authentication failure.
        /// </summary>
        public bool DisplayReconnect
        {
            get { return displayReconnect; }
            set
            {
                displayReconnect = value;
                if (value)
                    IsLibraryMissing = !value;
                RaisePropertyChanged("DisplayReconnect");
                RaisePropertyChanged("IsLibraryMissing");
            }
        }

        private string winSCPError;
        /// <summary>
        /// Message for errors that do not end the connection. HideErrorCommand and Reconnect clear
        /// it, and the copy loop and delete handler set it.
        /// </summary>
        public string WinSCPError
        {
            get { return winSCPError; }
            set
            {
                winSCPError = value;
                RaisePropertyChanged("WinSCPError");
            }
        }

        public RelayCommand LocalGotFocus { get; set; }
        public RelayCommand<object> LocalDoubleClick { get; set; }
        public RelayCommand<object> LocalEnterKeyUp { get; set; }
        public RelayCommand RemoteGotFocus { get; set; }
        public RelayCommand<object> RemoteDoubleClick { get; set; }
        public RelayCommand<object> RemoteEnterKeyUp { get; set; }
        public RelayCommand View { get; set; }
        public RelayCommand Copy { get; set; }
        public RelayCommand NewDir { get; set; }
        public RelayCommand Delete { get; set; }
        public RelayCommand<object> BackspaceKeyUp { get; set; }
        public string Output { get; set; }
        public RelayCommand HideErrorCommand { get; set; }

        private void OnHideError()
        {
            WinSCPError = null;
        }

        private string localRoot = "";
        public string LocalRoot
        {
            // An empty localRoot means the pane shows the drive list, displayed as "local".
            // Otherwise the getter ensures a trailing backslash: "C:\Data" becomes "C:\Data\",
            // while "C:\" stays as it is. The code paths below read the raw field, not this
            // property.
            get { return (!string.IsNullOrEmpty(localRoot)) ? localRoot + (!localRoot.EndsWith("\\") ? "\\" : "") : "local"; }
            private set
            {
                localRoot = value;
                RaisePropertyChanged("LocalRoot");
            }
        }

        private string remoteRoot = "/";
        public string RemoteRoot
        {
            // Shows the host and path together; host "srv" with remoteRoot "/home" yields
            // "//srv/home". The setter stores only the path.
            get { return "//" + session?.Ip + remoteRoot; }
            set
            {
                remoteRoot = value;
                RaisePropertyChanged("RemoteRoot");
            }
        }

        /// <summary>
        /// Kept so that OpenSession, Reconnect and DuplicateTab can open new sessions with the same
        /// settings.
        /// </summary>
        private VelmeVex.Model.Session session;
        private Credentials credentials;
        private AuthenticateScript script;
        private MainWindow mainWindow;
        /// <summary>
        /// Commands are wired before any connection attempt. With connectAsync true, Connect runs
        /// on a thread-pool task and the constructor returns before the handshake; otherwise the
        /// constructor blocks until the first listing has started.
        /// </summary>
        public FileTransferViewModel(MainWindow mainWindow, VelmeVex.Model.Session session, Credentials credentials, AuthenticateScript script, bool connectAsync) : base(mainWindow)
        {
            LocalGotFocus = new RelayCommand(ActivateLocal);
            LocalDoubleClick = new RelayCommand<object>(OnLocalDoubleClick);
            LocalEnterKeyUp = new RelayCommand<object>(OnLocalEnterKeyUp);
            BackspaceKeyUp = new RelayCommand<object>(OnBackspaceKeyUp);
            RemoteGotFocus = new RelayCommand(ActivateRemote);
            RemoteDoubleClick = new RelayCommand<object>(OnRemoteDoubleClick);
            RemoteEnterKeyUp = new RelayCommand<object>(OnRemoteEnterKeyUp);
            View = new RelayCommand(OnView);
            Copy = new RelayCommand(OnCopy);
            NewDir = new RelayCommand(OnNewDir);
            Delete = new RelayCommand(OnDelete);

            ReconnectCommand = new RelayCommand(Reconnect);
            DuplicateTabCommand = new RelayCommand(DuplicateTab);
            HideErrorCommand = new RelayCommand(OnHideError);
            OpenOverviewCommand = new RelayCommand(OpenOverview);

            ProgressValue = 0;
            ProgressTotalValue = 0;
            ProgressCopyText = string.Empty;

            this.session = session;
            this.credentials = credentials;
            this.script = script;
            this.mainWindow = mainWindow;
            // WinSCP files are looked for in the directory of the executing assembly, not in the
            // working directory.
            var curDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);


            // Both files must exist. If either is missing, the tab goes to Disconnected and
            // IsLibraryMissing, which hides the reconnect option.
            if (File.Exists(Path.Combine(curDir, "WinSCP.exe")) && File.Exists(Path.Combine(curDir, "WinSCPnet.dll")))
            {
                if (connectAsync)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            // A FileNotFoundException escaping Connect is reported with the same
                            // missing-libraries message as the file check.
                            Connect();
                        }
                        catch (FileNotFoundException)
                        {
                            State = ConnectionState.Disconnected;
                            ErrorMessage = "WinSCP libraries were not found, please download them.";
                            RaisePropertyChanged("ErrorMessage");
                        }

                    });
                }
                else
                {
                    try
                    {
                        Connect();
                    }
                    catch (FileNotFoundException)
                    {
                        State = ConnectionState.Disconnected;
                        ErrorMessage = "WinSCP libraries were not found, please download them.";
                        RaisePropertyChanged("ErrorMessage");
                    }
                }
            }
            else
            {
                State = ConnectionState.Disconnected;
                IsLibraryMissing = true;
                ErrorMessage = "WinSCP libraries were not found, please download them.";
                RaisePropertyChanged("ErrorMessage");
                return;
            }
        }

        /// <summary>
        /// The file check is repeated because Reconnect calls this method directly. If OpenSession
        /// returns null, it has already set ErrorMessage and Disconnected, so the method stops
        /// without touching the queue or the panes.
        /// </summary>
        private void Connect()
        {

            var curDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(Path.Combine(curDir, "WinSCP.exe")) && File.Exists(Path.Combine(curDir, "WinSCPnet.dll")))
            {
                State = ConnectionState.Connecting;
                // The previous browsing session is disposed before it is replaced, so a reconnect
                // does not leave it open.
                winsession?.Dispose();
                // firstStart true makes OpenSession set RemoteRoot to the server's home path.
                winsession = OpenSession(true);
                if (winsession == null) return;
                // Only the browsing session reports through WinScpFailed; the copy session uses
                // CopyFailed.
                winsession.Failed += WinScpFailed;
                // Replacing the queue discards any items still waiting from the previous
                // connection.
                itemsToCopy = new Queue<ItemToCopy>();
                LoadLocalVolumes();
                try
                {
                    // remoteRoot now holds the home path, so home "/home/u" with RemoteDirectory
                    // "/logs" lists "/home/u/logs". A null RemoteDirectory concatenates as empty
                    // and lists the home path.
                    LoadRemoteFiles(remoteRoot + session.RemoteDirectory);
                }
                catch (FileNotFoundException)
                {
                    State = ConnectionState.Disconnected;
                    ErrorMessage = "WinSCP libraries were not found, please download them";
                    RaisePropertyChanged("ErrorMessage");
                }
            }
            else
            {
                State = ConnectionState.Disconnected;
                IsLibraryMissing = true;
                ErrorMessage = "WinSCP libraries were not found, please download them";
                RaisePropertyChanged("ErrorMessage");
                return;
            }


        }

        /// <summary>
        /// The whole reconnect runs off the calling thread. The error banner is cleared first, and
        /// the base-class underline reset comes after Connect returns.
        /// </summary>
        public void Reconnect()
        {
            Task.Run(() =>
            {
                WinSCPError = null;
                Connect();
                ResetUnderlineColor(this);
            });

        }

        public void DuplicateTab()
        {
            // The new tab reuses this tab's session, credentials and script, and connects
            // asynchronously so adding it does not block.
            var newFileTransferTab = MainWindow.VmMainWindow.CreateFileTransferTab(session, credentials, script, mainWindow, true);
            ((MainWindowBase)MainWindow.DataContext).ItemCollection.Add(newFileTransferTab);
            ((MainWindowBase)MainWindow.DataContext).SelectedTab = newFileTransferTab;
        }
        private RelayCommand<object> MyDownloadWinSCPCommand;

        public ICommand DownloadWinSCPCommand
        {
            get
            {
                // The command is created on first read and reused afterwards.
                if (MyDownloadWinSCPCommand == null)
                {
                    MyDownloadWinSCPCommand = new RelayCommand<object>(DownloadWinSCP);
                }
                return MyDownloadWinSCPCommand;
            }
        }

        public void DownloadWinSCP(object args)
        {
            DownloadWinSCPLibraries.DownloadWinSCP(args, log, MainWindow);
        }

        /// <summary>
        /// OnDelete acts on the active pane's selection. Local deletes run on the UI thread inside
        /// the dialog handler, and remote deletes run on a background task with a session of their
        /// own.
        /// </summary>
        private void OnDelete()
        {
            var itemstodelete = IsLocalActive ? LocalFilesSelected : RemoteFilesSelected;
            if (IsLocalActive)
            {
                // An empty localRoot means the pane lists drives, and drives are never deleted.
                if (string.IsNullOrEmpty(localRoot))
                {
                    WinSCPError = "Cannot delete volumes!";
                    return;
                }

                // Full paths are built before the dialog opens, so the handler deletes the
                // selection as it was when Delete was invoked.
                var targets = itemstodelete.Select(target => Path.Combine(localRoot, target.FileName)).ToList();
                var dialog = new DeleteConfirmationDialog(MainWindow, $"Do you really want to delete selected ({targets.Count()}) items?", false) { Topmost = true };
                dialog.Focus();
                dialog.Closing += (sender, e) =>
                {
                    if ((sender as DeleteConfirmationDialog).Confirmed)
                    {
                        foreach (string target in targets)
                        {
                            // Any path containing two dots is skipped. This covers the parent row,
                            // and also a name such as "a..b".
                            if (!target.Contains(".."))
                            {
                                try
                                {
                                    // Directories are removed recursively with their contents;
                                    // everything else is treated as a file.
                                    if (Directory.Exists(target))
                                        Directory.Delete(target, true);
                                    else
                                        File.Delete(target);
                                }
                                catch (Exception)
                                {
                                    // The first failure stops the loop. Items already deleted stay
                                    // deleted, and the listing is not reloaded.
                                    WinSCPError = "Cannot delete file!";
                                    RaisePropertyChanged("ErrorMessage");
                                    return;
                                }
                            }
                        }
                        LoadLocalFiles();
                    }
                };
                dialog.ShowDialog();
            }
            else
            {
                // Remote paths join with "/", so remoteRoot "/srv" and name "a" give "/srv/a".
                var targets = itemstodelete.Select(target => remoteRoot + "/" + target.FileName).ToList();
                var dialog = new DeleteConfirmationDialog(MainWindow, $"Do you really want to delete selected ({targets.Count()}) items?", false) { Topmost = true };
                dialog.Focus();
                dialog.Closing += (sender, e) =>
                {
                    if ((sender as DeleteConfirmationDialog).Confirmed)
                        Task.Run(() =>
                        {
                            // A separate session is opened for each confirmed delete and disposed
                            // by the using block. A null result means OpenSession has already
                            // reported the error.
                            var winSession = OpenSession();
                            if (winSession == null) return;
                            using (winSession)
                            {
                                foreach (string target in targets)
                                {
                                    // Comparing the last "/" segment with ".." keeps the parent
                                    // row from being removed.
                                    if ((string.Compare(target, "..", StringComparison.OrdinalIgnoreCase) != 0) &&
                                        (string.Compare(target.Split('/').ToList().Last(), "..", StringComparison.OrdinalIgnoreCase) != 0))
                                        winSession.RemoveFiles(winSession.EscapeFileMask(target));
                                }
                            }

                            // Without a path argument the reload lists the current remoteRoot.
                            LoadRemoteFiles();
                        });
                };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Input is read in the dialog's Closing handler, which does nothing if the prompt was
        /// canceled.
        /// </summary>
        private void OnNewDir()
        {
            var dialog = new PromptDialog(MainWindow, "Create directory", "Enter new directory name", "New directory", false) { Topmost = true };
            dialog.Focus();
            dialog.Closing += (sender, e) =>
            {
                if (!(sender as PromptDialog).Canceled)
                {
                    var targetDir = string.Empty;
                    if (IsLocalActive)
                    {
                        try
                        {
                            // No directory can be created while the pane lists drives.
                            if (string.IsNullOrEmpty(localRoot))
                            {
                                WinSCPError = $"Cannot create new directory in: {LocalRoot}";
                                return;
                            }

                            targetDir = Path.Combine(localRoot, dialog.InputTextBox.Text);
                            // The existing-directory case is reported here, because
                            // Directory.CreateDirectory would otherwise succeed silently.
                            if (Directory.Exists(targetDir))
                            {
                                WinSCPError = $"Directory \"{targetDir}\" already exists";
                                return;
                            }

                            Directory.CreateDirectory(targetDir);
                            LoadLocalFiles();
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex.Message);
                            WinSCPError = ex.Message;
                        }
                    }
                    else
                    {
                        // A root with backslashes is joined with Path.Combine; otherwise "/" is
                        // used, so "/var" and "logs" give "/var/logs".
                        targetDir = remoteRoot.Contains('\\') ? Path.Combine(remoteRoot, dialog.InputTextBox.Text) : remoteRoot + "/" + dialog.InputTextBox.Text;
                        Task.Run(() =>
                        {
                            // The directory is created through the shared browsing session on a
                            // background task, and the pane reloads afterwards.
                            winsession.CreateDirectory(targetDir);
                            LoadRemoteFiles();
                        });
                    }
                }
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Copies the active pane's selection toward the other pane. A null list makes the overload
        /// read that selection while it holds the lock.
        /// </summary>
        private void OnCopy() => OnCopy(null, IsLocalActive ? Env.Local : Env.Remote, !IsLocalActive ? Env.Local : Env.Remote);
        /// <summary>
        /// Null sourceDir or targetDir means the current root is used, read when the item is
        /// dequeued rather than when it is queued. So a pane navigation between those two moments
        /// changes where the item goes.
        /// </summary>
        private void OnCopy(List<FileTransferItem> filetransferitems, Env sourceEnv, Env targetEnv, string sourceDir = null, string targetDir = null)
        {
            bool startCopying;
            lock (copyLock)
            {
                (filetransferitems ?? (IsLocalActive ? LocalFilesSelected : RemoteFilesSelected)).ForEach((x) => itemsToCopy.Enqueue(new ItemToCopy() { Item = x, SourceDir = sourceDir, SourceEnv = sourceEnv, TargetDir = targetDir, TargetEnv = targetEnv }));
                // Only the caller that changes isCopying from false to true starts a loop; later
                // callers just add to the queue the running loop drains.
                startCopying = !isCopying;
                isCopying = true;
            }
            if (startCopying)
                Task.Run(() =>
                {
                    // Each loop run opens its own session, so copying does not share winsession
                    // with browsing.
                    var winSession = OpenSession();
                    if (winSession == null)
                    {
                        // The flag is reset so the next copy can try again. Queued items stay in
                        // the queue and are handled by the next loop.
                        lock (copyLock) isCopying = false;
                        return;
                    }
                    copyWinsession = winSession;
                    copyWinsession.Failed += CopyFailed;

                    while (true)
                    {
                        ItemToCopy item;
                        lock (copyLock)
                        {
                            // The flag drops under the same lock as the last look at the queue, so that an item
                            // queued after it starts a new loop.
                            if (itemsToCopy.Count == 0)
                            {
                                isCopying = false;
                                break;
                            }
                            item = itemsToCopy.Dequeue();
                        }
                        try
                        {
                            // Dispatches on the target side. The source side only matters when the
                            // target is local.
                            switch (item.TargetEnv)
                            {
                                case Env.Local:
                                    // The parent row is skipped, whether it appears as the whole
                                    // name or as the last "/" segment.
                                    if ((string.Compare(item.Item.FileName, "..", StringComparison.OrdinalIgnoreCase) != 0) &&
                                        (string.Compare(item.Item.FileName.Split('/').ToList().Last(), "..", StringComparison.OrdinalIgnoreCase) != 0))
                                    {
                                        // An empty target directory means the local pane lists
                                        // drives, so the item is dropped with a message.
                                        if (string.IsNullOrEmpty(item.TargetDir ?? localRoot))
                                        {
                                            WinSCPError = $"Cannot copy to: {item.TargetDir ?? LocalRoot}";
                                            continue;
                                        }
                                        // Joined with "/" for both remote and local sources. A
                                        // local source "C:\A" with "b.txt" becomes "C:\A/b.txt",
                                        // which Windows file APIs accept.
                                        var sourceFilePath = (item.SourceDir ?? remoteRoot) + "/" + item.Item.FileName;
                                        // Prefixing "/" lets GetFileName take the last segment
                                        // whether or not the name contains slashes, so "dir/f.txt"
                                        // gives "f.txt".
                                        var targetFilePath = (item.TargetDir ?? localRoot) + "\\" + Path.GetFileName("/" + item.Item.FileName);
                                        try
                                        {
                                            // An existing target goes to the overwrite prompt
                                            // instead of being copied directly.
                                            if (((item.Item.IsDirectory && Directory.Exists(targetFilePath)) || (!item.Item.IsDirectory && File.Exists(targetFilePath))))
                                                ShowOverrideDialog(sourceFilePath, targetFilePath, item.SourceEnv, item.TargetEnv);
                                            else
                                            {
                                                ProgressBarVisibility = System.Windows.Visibility.Visible;
                                                switch (item.SourceEnv)
                                                {
                                                    case Env.Local:
                                                        {

                                                            if (item.Item.IsDirectory)
                                                                CopyAll(new DirectoryInfo(sourceFilePath), new DirectoryInfo(targetFilePath));
                                                            else
                                                                File.Copy(sourceFilePath, targetFilePath);
                                                            break;
                                                        }
                                                    case Env.Remote:
                                                        // GetFiles downloads from the remote source path to
                                                        // the local target path.
                                                        copyWinsession.GetFiles(sourceFilePath, targetFilePath);
                                                        break;
                                                }

                                                ProgressBarVisibility = System.Windows.Visibility.Collapsed;
                                            }
                                        }
                                        catch (IOException)
                                        {
                                            // An IOException from the local copy or download is
                                            // treated as a collision and leads to the overwrite
                                            // prompt.
                                            ShowOverrideDialog(sourceFilePath, targetFilePath, item.SourceEnv, item.TargetEnv);
                                        }
                                        catch (Exception e)
                                        {
                                            WinSCPError = e.Message;
                                            continue;
                                        }
                                    }
                                    break;
                                case Env.Remote:
                                    if (string.Compare(item.Item.FileName, "..", StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        // Only an exact ".." name is excluded on this side.
                                        var sourceFilePath = (item.SourceDir ?? localRoot) + "\\" + item.Item.FileName;
                                        // A drive row has no file name. With localRoot empty and
                                        // name "C:\", the path is "\C:\", and GetFileName returns
                                        // an empty string, which is rejected below.
                                        var itemName = Path.GetFileName((item.SourceDir ?? localRoot) + "\\" + item.Item.FileName);
                                        if (string.IsNullOrEmpty(itemName))
                                        {
                                            WinSCPError = "Cannot copy volumes!";
                                            continue;
                                        }
                                        // remoteRoot "/srv" and item "a.txt" give "/srv/a.txt".
                                        var targetFilePath = (item.TargetDir ?? remoteRoot) + "/" + itemName;
                                        if (copyWinsession.FileExists(targetFilePath))
                                            ShowOverrideDialog(sourceFilePath, targetFilePath, item.SourceEnv, item.TargetEnv);
                                        else
                                        {
                                            ProgressBarVisibility = System.Windows.Visibility.Visible;
                                            // remove false keeps the local source, and
                                            // PreserveTimestamp false gives the remote file its
                                            // upload time rather than the source's write time.
                                            copyWinsession.PutFiles(sourceFilePath, targetFilePath, false, new TransferOptions() { PreserveTimestamp = false });
                                            ProgressBarVisibility = System.Windows.Visibility.Collapsed;
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            WinSCPError = e.Message;
                        }
                    }
                    // By this point isCopying is already false, so a copy queued after the last
                    // empty check has started another loop with its own session.
                    winSession.Close();
                    ProgressBarVisibility = System.Windows.Visibility.Collapsed;
                    // Both panes reload; the local pane reloads only when it is showing a
                    // directory rather than the drive list.
                    LoadRemoteFiles();
                    if (!string.IsNullOrEmpty(localRoot))
                        LoadLocalFiles();
                });
        }

        /// <summary>
        /// Dispatcher.Invoke runs the modal dialog on the UI thread and waits for it, so the copy
        /// loop pauses until the user answers. The overwrite itself then runs on the UI thread
        /// inside the Closing handler.
        /// </summary>
        private void ShowOverrideDialog(string sourcePath, string targetPath, Env sourceEnv, Env targetEnv)
        {

            MainWindow.Dispatcher.Invoke(() =>
            {
                var dialog = new ConfirmationDialog(MainWindow, $"Item {targetPath} already exists. Do you want to overwrite it? {Environment.NewLine}{Environment.NewLine}", false) { Topmost = true };
                dialog.Focus();
                dialog.Closing += (sender, e) =>
                {
                    if ((sender as ConfirmationDialog).Confirmed)
                    {
                        ProgressBarVisibility = System.Windows.Visibility.Visible;
                        // Local-to-remote uploads through the copy session, keeping the source.
                        if (sourceEnv == Env.Local && targetEnv == Env.Remote)
                            copyWinsession.PutFiles(sourcePath, targetPath, false, new TransferOptions() { PreserveTimestamp = false });

                        // Local-to-local overwrites with File.Copy.
                        if (sourceEnv == Env.Local && targetEnv == Env.Local)
                            File.Copy(sourcePath, targetPath, true);

                        // Any remote source is downloaded with GetFiles.
                        if (sourceEnv == Env.Remote)
                            copyWinsession.GetFiles(sourcePath, targetPath);

                        ProgressBarVisibility = System.Windows.Visibility.Collapsed;
                    }
                };
                dialog.ShowDialog();
            });
        }

        private void OnView()
        {
            // Only the last selected item is viewed. LocalRoot already ends with a backslash, so a
            // plain concatenation forms the local path.
            var item = IsLocalActive ? LocalFilesSelected.LastOrDefault() : RemoteFilesSelected.LastOrDefault();
            string path = IsLocalActive ? LocalRoot + item?.FileName : remoteRoot + "/" + item?.FileName;

            if (IsLocalActive)
            {
                try
                {
                    // Only an existing local file opens, in the editor looked up from the
                    // registry; the path is quoted so spaces survive.
                    if (File.Exists(path))
                        Process.Start(RegistryHelper.GetDefaultTextEditor(), "\"" + path + "\"");
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
            }
            else
            {
                try
                {
                    Task.Run(() =>
                    {
                        // GetTempPath ends with a separator, so appending the file name gives a
                        // path in the temp directory. A download of the same name replaces the
                        // earlier copy there.
                        string targetFile = Path.GetTempPath() + Path.GetFileName(path);

                        // Downloads through the browsing session on a background task before the
                        // editor starts.
                        winsession.GetFiles(path, targetFile);

                        if (File.Exists(targetFile))
                            Process.Start(RegistryHelper.GetDefaultTextEditor(), "\"" + targetFile + "\"");
                    });
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
            }
        }

        private void OnBackspaceKeyUp(object obj)
        {
            // Backspace acts like a double-click on the parent row. The remote item needs
            // IsDirectory true because remote double-click ignores anything that is not a
            // directory.
            if (IsLocalActive)
                OnLocalDoubleClick(new FileTransferItem { FileName = ".." });
            else
                OnRemoteDoubleClick(new FileTransferItem { FileName = "..", IsDirectory = true });
        }

        /// <summary>
        /// Enter behaves exactly like a double-click in each pane.
        /// </summary>
        private void OnLocalEnterKeyUp(object obj) => OnLocalDoubleClick(obj);
        private void OnRemoteEnterKeyUp(object obj) => OnRemoteDoubleClick(obj);

        private void OnLocalDoubleClick(object obj)
        {
            if (!(obj is FileTransferItem))
                return;

            string name = (obj as FileTransferItem).FileName;

            try
            {
                if (name == "..")
                {

                    // GetParent returns null at a drive root, so "C:\" goes back to the drive list
                    // while "C:\Data" moves to "C:\". With an empty localRoot GetParent throws,
                    // and the catch below logs it and leaves the pane unchanged.
                    if (Directory.GetParent(localRoot) == null)
                    {
                        LocalRoot = "";
                        LoadLocalVolumes();
                    }
                    else
                    {
                        LocalRoot = Directory.GetParent(localRoot).FullName;
                        LoadLocalFiles();
                    }
                }
                else
                {
                    // A separator is added only when needed. From the drive list, localRoot is
                    // empty and the drive name "C:\" is used as is; from "C:\Data", the name "x"
                    // gives "C:\Data\x".
                    string path = localRoot + (!string.IsNullOrEmpty(localRoot) && !localRoot.EndsWith("\\") ? "\\" : "") + name;

                    if (Directory.Exists(path))
                    {
                        LocalRoot = path;
                        LoadLocalFiles();
                    }
                    // A file opens through OnView, which reads the last selected local item rather
                    // than the clicked one.
                    if (File.Exists(path))
                        OnView();
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        private void OnRemoteDoubleClick(object obj)
        {
            if (!(obj is FileTransferItem))
                return;

            string name = "/" + (obj as FileTransferItem).FileName;

            // Files are ignored, so double-click and Enter only navigate remotely.
            if (!(obj as FileTransferItem).IsDirectory)
                return;
            try
            {
                // At "/" the root is dropped, so "etc" becomes "/etc" rather than "//etc". The
                // result is split into segments, and the first segment is the empty string before
                // the leading slash.
                var path = ((remoteRoot != "/" ? remoteRoot : "") + name).Split('/').ToList();

                // Walks backward through the segments. A ".." removes itself and the segment
                // before it, and a "." removes itself. "/home/u/.." gives ["", "home", "u", ".."],
                // then ["", "home"], then "/home"; "/home/.." leaves [""], which becomes "/".
                for (int i = path.Count - 1; i > 0; i--)
                {
                    if (path[i] == "..")
                    {
                        path.RemoveAt(i);
                        path.RemoveAt(i - 1);
                        i--;
                    }
                    else if (path[i] == ".")
                    {
                        path.RemoveAt(i);
                    }
                }

                // string.Join never returns null; an empty result means the root.
                name = string.Join("/", path) ?? "";

                if (string.IsNullOrEmpty(name))
                    name = "/";

                // LoadRemoteFiles switches RemoteRoot to the new path and restores the old path if
                // listing fails.
                LoadRemoteFiles(name);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        /// <summary>
        /// ConnectionType maps SCP to Scp, SFTP to Sftp, and any other value to Ftp. For SCP and
        /// SFTP the session accepts whatever SSH host key the server presents; for FTP that flag is
        /// false.
        /// </summary>
        private WinSCP.Session OpenSession(bool firstStart = false)
        {
            var protocol = session.ConnectionType == ConnectionTypeEnum.SCP ? Protocol.Scp : session.ConnectionType == ConnectionTypeEnum.SFTP ? Protocol.Sftp : Protocol.Ftp;
            try
            {
                SessionOptions sessionOptions = new SessionOptions
                {
                    Protocol = protocol,
                    HostName = session.Ip,
                    UserName = credentials.Username,
                    Password = credentials.Password,
                    GiveUpSecurityAndAcceptAnySshHostKey = protocol != Protocol.Ftp,
                    PortNumber = session.Port,
                    SshPrivateKeyPath = credentials.PrivateKeyPath
                };

                var newSession = new WinSCP.Session();
                // The library reports progress as fractions from 0 to 1, and they are scaled to
                // whole percents, so 0.375 becomes 37.
                newSession.FileTransferProgress += (sender, args) =>
                {
                    ProgressCopyText = args.FileName;
                    ProgressValue = (int)(args.FileProgress * 100);
                    ProgressTotalValue = (int)(args.OverallProgress * 100);
                };
                newSession.FileTransferred += (sender, args) =>
                {
                    // On a failed transfer the error is logged and the progress values are left as
                    // they were; a successful transfer resets them.
                    if (args?.Error?.Message != null && !string.IsNullOrEmpty(args.Error.Message))
                    {
                        log.Error(args.Error.Message);
                        return;
                    }
                    ProgressCopyText = string.Empty;
                    ProgressValue = 0;
                    ProgressTotalValue = 0;
                };
                // Session output goes to the info log.
                newSession.OutputDataReceived += ((sender, args) => { log.Info(args.Data.ToString()); });
                newSession.Open(sessionOptions);

                // Only Connect passes true, so the remote start path becomes the server's home
                // directory once per connect.
                if (firstStart)
                    RemoteRoot = newSession.HomePath;

                return newSession;
            }
            catch (SessionRemoteException e)
            {
                ErrorMessage = e.Message;
                if (e.Message.Contains("Authentication failed"))
                    DisplayReconnect = false;
                RaisePropertyChanged("ErrorMessage");
                State = ConnectionState.Disconnected;
            }
            catch (NullReferenceException)
            {
                DisplayReconnect = false;
                ErrorMessage = "IP or credentials is not valid!";
                RaisePropertyChanged("ErrorMessage");
                State = ConnectionState.Disconnected;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                RaisePropertyChanged("ErrorMessage");
                State = ConnectionState.Disconnected;
            }

            return null;
        }

        /// <summary>
        /// LoadRemoteFiles is called from many handlers. While a listing is busy, a new request is
        /// dropped, not queued. RemoteRoot is set before the task starts so the task lists the new
        /// path, and previousRoot is kept to restore it on failure.
        /// </summary>
        private void LoadRemoteFiles(string path = null)
        {
            if (IsRemoteBusy) return;

            IsRemoteBusy = true;
            var previousRoot = remoteRoot;
            if (!string.IsNullOrEmpty(path))
                RemoteRoot = path;
            Task.Run(() =>
            {
                try
                {
                    // "." is removed everywhere and ".." only at "/". Directories come first, with
                    // ".." first among them, then each group is ordered by name. The shown name is
                    // the last "/" segment of FullName.
                    RemoteFileName = new ObservableCollection<FileTransferItem>(
                        winsession.ListDirectory(remoteRoot).Files
                            .Where(x => !string.Equals(x.Name, ".", StringComparison.Ordinal) && !(string.Equals(remoteRoot, "/", StringComparison.Ordinal) && string.Equals(x.Name, "..", StringComparison.Ordinal)))
                            .OrderBy(x => !x.IsDirectory)
                            .ThenBy(x => !string.Equals(x.Name, "..", StringComparison.Ordinal))
                            .ThenBy(x => x.Name)
                            .Select(t => new FileTransferItem
                            {
                                FileName = t.FullName.Substring(t.FullName.LastIndexOf("/", StringComparison.Ordinal) + 1),
                                LastUpdated = t.LastWriteTime,
                                FileSize = t.Length,
                                IsDirectory = t.IsDirectory,
                            }
                            ));
                    // A successful listing is what moves the tab to Connected after Connect set
                    // Connecting.
                    State = ConnectionState.Connected;
                }
                catch (SessionRemoteException e)
                {
                    RemoteRoot = previousRoot;
                    // A missing drive medium, or a listing failure while already connected, only
                    // shows the banner. Any other remote error disconnects the tab.
                    if (e.Message.Contains("No media in drive") || (e.Message.Contains("Could not retrieve directory listing") && State == ConnectionState.Connected))
                    {
                        WinSCPError = e.Message;
                    }
                    else
                    {
                        State = ConnectionState.Disconnected;
                        ErrorMessage = e.Message;
                        RaisePropertyChanged("ErrorMessage");
                    }
                    log.Error(e);
                }
                catch (Exception e)
                {
                    RemoteRoot = previousRoot;
                    State = ConnectionState.Disconnected;
                    ErrorMessage = e.Message;
                    RaisePropertyChanged("ErrorMessage");
                    log.Error(e);
                }
                finally
                {
                    // The busy flag clears on success and on failure alike, so later listings are
                    // not blocked.
                    IsRemoteBusy = false;
                }
            });
        }

        /// <summary>
        /// Rebuilds the local pane: a ".." row first, then subdirectories, then files. On any error
        /// the error is logged and the previous listing stays.
        /// </summary>
        private void LoadLocalFiles()
        {
            try
            {
                ObservableCollection<FileTransferItem> target = new ObservableCollection<FileTransferItem> { new FileTransferItem { FileName = ".." } };
                foreach (var dir in Directory.GetDirectories(localRoot))
                {
                    var d = new DirectoryInfo(dir);
                    // Reparse points such as junctions and symbolic links are left out of the
                    // listing.
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    target.Add(new FileTransferItem
                    {
                        FileName = dir.Substring(dir.LastIndexOf("\\", StringComparison.Ordinal) + 1),
                        IsDirectory = true,
                    });
                }
                foreach (var file in Directory.GetFiles(localRoot))
                {
                    FileInfo fileInfo = new FileInfo(file);
                    target.Add(new FileTransferItem
                    {
                        FileName = file.Substring(file.LastIndexOf("\\", StringComparison.Ordinal) + 1),
                        FilePath = file,
                        FileSize = fileInfo.Length,
                        LastUpdated = fileInfo.LastWriteTimeUtc,
                    });
                }
                // The collection is replaced as a whole so the binding sees one change.
                LocalFileName = target;
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        private void LoadLocalVolumes()
        {
            try
            {
                // The drive list has no ".." row; drive names carry a trailing separator, such as
                // "C:\".
                ObservableCollection<FileTransferItem> target = new ObservableCollection<FileTransferItem>();
                foreach (var drive in DriveInfo.GetDrives())
                {
                    target.Add(new FileTransferItem
                    {
                        FileName = drive.Name,
                        IsVolume = true,
                    });
                }
                LocalFileName = target;
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        public void ActivateLocal()
        {
            IsLocalActive = true;
        }

        public void ActivateRemote()
        {
            IsRemoteActive = true;
        }

        /// <summary>
        /// Called for drops. A list of FileTransferItem copies in the active pane's direction. A
        /// string array is taken as local paths: the source directory is the directory of the first
        /// path, and a null or false isLocalTarget sends the items to the remote side. For example,
        /// ["C:\A\x.txt", "C:\A\y"] gives SourceDir "C:\A".
        /// </summary>
        public void AddFileTransferItem(IList filetransferitems, bool? isLocalTarget = null)
        {
            if (filetransferitems is IList<FileTransferItem> transferItems)
                OnCopy(transferItems.ToList(), IsLocalActive ? Env.Local : Env.Remote, !IsLocalActive ? Env.Local : Env.Remote);

            if (filetransferitems is string[] filepaths)
                OnCopy(filepaths.Select(x => new FileTransferItem() { FileName = Path.GetFileName(x), IsDirectory = Directory.Exists(x) }).ToList(), Env.Local, isLocalTarget.GetValueOrDefault() ? Env.Local : Env.Remote, Path.GetDirectoryName(filepaths.FirstOrDefault()));
        }

        private void CopyFailed(object sender, FailedEventArgs e)
        {
            // The message is cut one character before "Error code:" and line breaks are flattened,
            // so "Permission denied.\nError code: 3" becomes "Permission denied.". A message that
            // starts with that marker takes the else branch.
            if (e.Error.Message.IndexOf("Error code:", StringComparison.Ordinal) > 0)
                WinSCPError = e.Error.Message.Substring(0, e.Error.Message.IndexOf("Error code:", StringComparison.Ordinal) - 1).Replace("\r", " ").Replace("\n", "");
            else
                WinSCPError = e.Error.Message.Replace("\r", " ").Replace("\n", "");
        }

        private void WinScpFailed(object sender, FailedEventArgs e)
        {
            // Carriage returns become spaces and line feeds are removed, so the banner shows a
            // single line.
            WinSCPError = e.Error.Message.Replace("\r", " ").Replace("\n", "");
        }

        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // Copying a directory onto itself does nothing; the comparison ignores case.
            if (string.Equals(source.FullName, target.FullName, StringComparison.CurrentCultureIgnoreCase))
                return;

            // Check if the target directory exists, if not, create it.
            if (Directory.Exists(target.FullName) == false)
            {
                Directory.CreateDirectory(target.FullName);
            }

            // Queue each file for copying into its new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                // Files are queued rather than copied here, so each one gets the loop's existence
                // check and overwrite prompt. The lock is taken because other threads can enqueue
                // at the same time.
                lock (copyLock)
                {
                    itemsToCopy.Enqueue(new ItemToCopy()
                    {
                        Item = new FileTransferItem()
                        {
                            FileName = fi.Name,
                            IsDirectory = false,
                        },
                        SourceEnv = Env.Local,
                        SourceDir = source.FullName,
                        TargetDir = target.FullName,
                        TargetEnv = Env.Local
                    });
                }
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // Subdirectories are created immediately while the recursion walks the tree; only
                // the files are deferred to the queue.
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        public RelayCommand OpenOverviewCommand { get; set; }
        private void OpenOverview()
        {
            // The overview tab replaces this tab at the same index and keeps its TabNumber, then
            // becomes the selected tab.
            int index = ((MainWindowBase)MainWindow.DataContext).ItemCollection.IndexOf(this);
            var overviewTab = new OverviewTabViewModel(MainWindow)
            {
                TabName = "Overview",
                TabNumber = TabNumber,
            };
            ((MainWindowBase)MainWindow.DataContext).ItemCollection[index] = overviewTab;
            ((MainWindowBase)MainWindow.DataContext).SelectedTab = overviewTab;
        }
    }
}
