/*
 * Keeps the tabs of one main window in an observable collection: it orders them by TabNumber,
 * switches the active tab, and builds and closes tabs for sessions, the overview, settings and
 * scripting. Shared sessions, credentials, scripts, colors, groups and tunnels are not stored
 * here; the protected properties pass every read and write through to
 * mainWindowInstance.AppViewModel. A handler on the collection gives each added tab a TabNumber
 * after the current highest and calls Cleanup on a removed or replaced tab. Changing the selection
 * deactivates the old tab, activates the new one when CanActivate allows, and copies its
 * WindowTitle to the window. PuttyTabViewModel tabs record their PuttyProcessID in ProcessesIDs,
 * and an exit handler removes their tab on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using log4net;
using System.Linq;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Media;
using System.Windows.Media;
using System.Windows.Threading;
using VelmeVex.Model;
using ChromeTabs;
using System.ComponentModel;
using System.Windows.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace VelmeVex.ViewModel
{
    public class MainWindowBase : ViewModelBase
    {
        /// <summary>
        /// Supplies the window Title that UpdateTitle sets and the AppViewModel behind the
        /// protected collections. Those collection accessors use it without a null check, so it
        /// must be set before they are touched.
        /// </summary>
        public MainWindow mainWindowInstance;
        private TabBase _selectedTab;
        private bool _canAddTabs;

        public RelayCommand<TabReorder> ReorderTabsCommand { get; set; }
        public RelayCommand AddTabCommand { get; set; }
        public RelayCommand<TabBase> CloseTabCommand { get; set; }
        public RelayCommand<TabBase> CloseTabNoKillCommand { get; set; }

        public ObservableCollection<TabBase> ItemCollection { get; set; }
        public bool IsAddSessionWindowOpen { get; set; }
        public bool CanActivate { get; set; }
        /// <summary>
        /// Read and reset to false by IsFromJumpListOnly, so each value set here is seen by one
        /// exited-process check only.
        /// </summary>
        public bool fromJumpList;

        public TabBase SelectedTab
        {
            get => _selectedTab;
            set
            {
                // Selecting the tab that is already selected does nothing, so it is not
                // deactivated and then activated again.
                if (_selectedTab != value)
                {
                    // The old tab is deactivated before the field changes. On the first selection
                    // the field is null and this step is skipped.
                    _selectedTab?.Deactivate();
                    Set(() => SelectedTab, ref _selectedTab, value);

                    // Runs after Set so that ActivateTab and UpdateTitle see the new tab.
                    ActivateTab();
                    UpdateTitle();
                }
            }
        }

        public void ActivateTab()
        {
            // When CanActivate is false the new tab stays inactive. Both close commands set it
            // back to true before they remove a tab.
            if (CanActivate)
            {
                _selectedTab?.Activate();
            }
            else
            {
                log.Debug("Tab activation disabled on window level");
            }
        }


        private void UpdateTitle()
        {
            if (mainWindowInstance != null && SelectedTab != null)
            {
                mainWindowInstance.Title = SelectedTab.WindowTitle;
            }
        }

        public bool CanAddTabs
        {
            get => _canAddTabs;
            set
            {
                // The value is compared first so that setting the same value raises no
                // notification and no command requery.
                if (_canAddTabs != value)
                {
                    Set(() => CanAddTabs, ref _canAddTabs, value);
                    // AddTabCommand evaluates CanAddTabs in its can-execute lambda. This call
                    // makes bound controls query it again, so the command must exist before this
                    // setter first runs.
                    AddTabCommand.RaiseCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// The setter replaces the collection on AppViewModel itself, not a local copy.
        /// </summary>
        protected ObservableCollection<Session> Sessions
        {
            get { return this.mainWindowInstance.AppViewModel.Sessions; }
            set { this.mainWindowInstance.AppViewModel.Sessions = value; }
        }

        protected ObservableCollection<Credentials> Credentials
        {
            get { return this.mainWindowInstance.AppViewModel.Credentials; }
            set { this.mainWindowInstance.AppViewModel.Credentials = value; }
        }

        protected ObservableCollection<AuthenticateScript> AuthScripts
        {
            get { return this.mainWindowInstance.AppViewModel.AuthScripts; }
            set { this.mainWindowInstance.AppViewModel.AuthScripts = value; }
        }

        protected ObservableCollection<Brush> SessionColors
        {
            get { return this.mainWindowInstance.AppViewModel.SessionColors; }
            set { this.mainWindowInstance.AppViewModel.SessionColors = value; }
        }

        protected ObservableCollection<Group> Groups
        {
            get { return this.mainWindowInstance.AppViewModel.Groups; }
            set { this.mainWindowInstance.AppViewModel.Groups = value; }
        }

        protected ObservableCollection<Tunnel> Tunnels
        {
            get { return this.mainWindowInstance.AppViewModel.Tunnels; }
            set { this.mainWindowInstance.AppViewModel.Tunnels = value; }
        }

        public List<int> ProcessesIDs { get; set; }
        public TabBase LastClosedTab { get; set; }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MainWindowBase(MainWindow mainWindow)
        {
            log.Debug("ViewModelTabBase()");
            this.mainWindowInstance = mainWindow;
            this.ItemCollection = new ObservableCollection<TabBase>();
            // The handler is attached before any tab is added, so every tab added later gets a
            // TabNumber and is cleaned up when it leaves.
            this.ItemCollection.CollectionChanged += ItemCollection_CollectionChanged;
            this.ReorderTabsCommand = new RelayCommand<TabReorder>(ReorderTabsCommandAction);
            this.AddTabCommand = new RelayCommand(AddOverviewTab, () => { return CanAddTabs; });
            this.CloseTabCommand = new RelayCommand<TabBase>(CloseTabCommandAction);
            this.CloseTabNoKillCommand = new RelayCommand<TabBase>(CloseTabNoKillCommandAction);
            // Set after AddTabCommand is created, because the change from false to true raises
            // that command's CanExecuteChanged.
            this.CanAddTabs = true;
            this.CanActivate = true;
            this.ProcessesIDs = new List<int>();

        }

        /// <summary>
        /// FromIndex and ToIndex are positions in the default view of ItemCollection, not in the
        /// collection itself. The moved tab takes the TabNumber of the tab at the target position,
        /// and each tab in between shifts by one toward the gap. The result only stays gapless if
        /// the view's TabNumbers were consecutive beforehand. An index outside the list throws.
        /// </summary>
        internal virtual void ReorderTabsCommandAction(TabReorder reorder)
        {
            log.Debug("ReorderTabsCommandAction()");

            ICollectionView view = CollectionViewSource.GetDefaultView(ItemCollection);

            // Determine the index of the TabItems
            int tabItemFromIndex = reorder.FromIndex;
            int tabItemToIndex = reorder.ToIndex;

            // Sort the collection based on the tabItem Number
            var tabItems = view.Cast<TabBase>().ToList();

            // Replace the number of the TabNumber field of the moved item
            tabItems[tabItemFromIndex].TabNumber = tabItems[tabItemToIndex].TabNumber;

            // Moving the tab at view position 1 to position 2 with numbers 1,2,3: the moved tab
            // takes 3, and the tab at position 2 drops from 3 to 2, giving 1,3,2 by position. When
            // both indices are equal, the tab gets its own number back and neither loop runs.
            if (tabItemToIndex > tabItemFromIndex)
            {
                // Input: 1, 2, 3, 4, 5, 6, 7, 8 (tabItemFromIndex = 0, tabItemToIndex = 3)
                // Output: 2, 3, 4, 1, 5, 6, 7, 8

                for (int i = tabItemFromIndex + 1; i <= tabItemToIndex; i++)
                {
                    tabItems[i].TabNumber = tabItems[i].TabNumber - 1;
                }
            }
            else if (tabItemFromIndex > tabItemToIndex)
            {
                // Input: 1, 2, 3, 4, 5, 6, 7, 8 (tabItemFromIndex = 4, tabItemToIndex = 2)
                // Output: 1, 2, 5, 3, 4, 6, 7, 8

                for (int i = tabItemToIndex; i < tabItemFromIndex; i++)
                {
                    tabItems[i].TabNumber = tabItems[i].TabNumber + 1;
                }
            }

            // Rebuilds the view so it reflects the TabNumber values just changed.
            view.Refresh();

            LogItemCollection();

            // Calls Activate directly, so it does not check CanActivate the way ActivateTab does.
            this.SelectedTab?.Activate();
        }

        private void ItemCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            log.Debug(string.Format("Before ItemCollection_CollectionChanged(): {0}", e.Action));
            // The Count > 1 condition means the first tab in an empty collection keeps the
            // TabNumber it came with.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add &&
            ItemCollection.Count > 1)
            {
                // The new tab is already in ItemCollection, so the ordering includes it. With tabs
                // numbered 1,2,3 and a new tab holding 0, the maximum is 3 and the new tab gets 4.
                // When several tabs arrive in one change, each one sees the number given to the
                // one before it.
                foreach (TabBase item in e.NewItems)
                {
                    // Set the tabItem number as the number of the last tab + 1
                    item.TabNumber = ItemCollection.OrderBy(x => x.TabNumber)
                                                   .LastOrDefault().TabNumber + 1;
                }
            }

            // Clean up the tab when removing it from the ItemCollection
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove ||
                e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                // Only the first removed item is cleaned up, which fits single Remove calls and
                // the single replace in SwitchTabs.
                var tabItemRemoved = e.OldItems[0] as TabBase;
                if (tabItemRemoved != null)
                {
                    tabItemRemoved.Cleanup();
                }
            }

            LogItemCollection();
        }

        public void LogItemCollection()
        {
            // Produces entries such as "Name (2)" in collection order, which is not necessarily
            // TabNumber order.
            string allTabs = string.Join(", ", ItemCollection.Select(i => 
            string.Format("{0} ({1})", i.TabName, i.TabNumber)));
            log.Debug("ItemCollection: " + allTabs);
        }

        /// <summary>
        /// Steps in order: kill the tab's process if it has one, forget its ID, remember the tab as
        /// LastClosedTab, re-enable activation, then remove the tab. Removing it triggers Cleanup
        /// through the collection handler. A null tab does nothing.
        /// </summary>
        public void CloseTabCommandAction(TabBase vm)
        {
            log.Debug("CloseTabCommandAction()");
            if (vm == null)
                return;

            // Kill the process if TabItem is PuttyTabViewModel
            if (vm is PuttyTabViewModel viewModel && viewModel.PuttyProcessID > 0) {
                // If the process is already gone or Kill fails, the error is only logged. The ID
                // is still removed from ProcessesIDs below.
                try {
                    using (Process process = Process.GetProcessById(viewModel.PuttyProcessID))
                        process.Kill();
                }
                catch (Exception e) {
                    log.Debug("Unable to kill putty process", e);
                }

                this.ProcessesIDs.Remove(viewModel.PuttyProcessID);
            }

            //Save the last tab closed
            this.LastClosedTab = vm;
            this.CanActivate = true;

            this.ItemCollection.Remove(vm);

            // Start a new tab if there are no tabs left
            if (ItemCollection.Count == 0)
                AddOverviewTab();
            else if (ItemCollection.Count == 1)
                ActivateTab();
        }

        /// <summary>
        /// Removes the tab like CloseTabCommandAction, but kills no process and does not touch
        /// ProcessesIDs or LastClosedTab. It also adds no overview tab when the collection becomes
        /// empty.
        /// </summary>
        private void CloseTabNoKillCommandAction(TabBase vm)
        {
            log.Debug("CloseTabNoKillCommandAction()");
            if (vm != null) {
                this.CanActivate = true;
                this.ItemCollection.Remove(vm);
            }
        }

        public void AddNewSessionTab()
        {
            // Opens the new-session tab with no session or credentials to prefill.
            AddNewSessionTab(null, null);
        }

        public void AddNewSessionTab(Session session, Credentials credentials)
        {
            this.ItemCollection.Add(CreateNewSessionTab(session, credentials));
            // Add appends the tab, so Last() is the tab that was just created.
            this.SelectedTab = this.ItemCollection.Last();
        }

        public void AddOverviewTab()
        {
            this.ItemCollection.Add(CreateOverviewTab());
            this.SelectedTab = this.ItemCollection.Last();
        }

        public void AddNewWindow()
        {
            this.mainWindowInstance.CreateNewMainWindow();
        }

        /// <summary>
        /// The flag is read only once: it is cleared whether or not the check passes. The result is
        /// true only if the flag was set and exactly one tab is open.
        /// </summary>
        private bool IsFromJumpListOnly()
        {
            var toReturn = this.fromJumpList;
            this.fromJumpList = false;
            return toReturn && this.ItemCollection.Count == 1;
        }

        /// <summary>
        /// Handles PuttyProcessExited, so sender must be a Process. The event may arrive off the UI
        /// thread, which is why the collection lookup and changes go through Dispatcher.Invoke. The
        /// tab is removed only when the process exited with code 0 and the session is not Telnet;
        /// otherwise it stays open.
        /// </summary>
        public void RemoveTabWithExitedProcess(object sender, EventArgs args)
        {
            Process process = sender as Process;
            log.Debug(string.Format("Process ID {0} has exited with code {1}.", process.Id, process.ExitCode));

            // Check if there is an open session that uses the same process id.
            var tabToRemove = Application.Current.Dispatcher.Invoke(() => ItemCollection.FirstOrDefault(t => t.PuttyProcessID == process.Id));
            if (tabToRemove != null)
            {
                try
                {
                    if (process.HasExited && process.ExitCode == 0 && tabToRemove.Session.ConnectionType != ConnectionTypeEnum.Telnet)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            ProcessesIDs.Remove(process.Id);

                            // Closes the window when it was opened from the jump list with only
                            // this tab. The tab is still removed afterwards.
                            if (IsFromJumpListOnly())
                            {
                                log.Debug("=========App is CLOSED becouse of starting with script (ended with exit cmd) from jumplist!!!=========");
                                this.mainWindowInstance.Close();
                            }
                            ItemCollection.Remove(tabToRemove);
                            // close all tabs should not remove overview tab
                            if (ItemCollection.Count == 0)
                            {
                                ItemCollection.Add(CreateOverviewTab());
                                SelectedTab = ItemCollection.FirstOrDefault();
                            }
                        }));
                    }
                }
                catch (Exception e)
                {
                    // Errors in the check, such as a tab whose Session is null, are logged and the
                    // tab stays.
                    log.Debug("Unable to remove tab with exited process", e);
                }
            }
        }

        public void AddNewSession(Session newSession, Credentials newCredentials, AuthenticateScript newAuthScript)
        {
            log.Debug("AddNewSession()");
            // The new session is added without a duplicate check, and the jump list is then
            // rebuilt from the full session list.
            this.Sessions.Add(newSession);

            JumpListManager.SetNewJumpList(this.Sessions);

            // Credentials and scripts are added only if no existing entry has the same Id, so
            // reusing stored credentials does not duplicate them.
            if (newCredentials != null && this.Credentials.FirstOrDefault(c => c.Id == newCredentials.Id) == null)
                this.Credentials.Add(newCredentials);

            if (newAuthScript != null && this.AuthScripts.FirstOrDefault(s => s.Id == newAuthScript.Id) == null)
                this.AuthScripts.Add(newAuthScript);

            // The session's tab replaces the currently selected tab instead of opening beside it.
            SwitchTabs(CreateSessionTab(newSession, newCredentials, newAuthScript));
        }

        /// <summary>
        /// Makes the tab a session opens in; the tab is not added to the window.
        /// </summary>
        public TabBase CreateSessionTab(Session newSession, Credentials newCredentials, AuthenticateScript newAuthScript)
        {
            // Create new tab depends on Type
            TabBase newTab;
            // SCP, SFTP and FTP sessions get a file transfer tab. Every other connection type,
            // Telnet included, gets a PuttyTabViewModel that reports its process exit to
            // RemoveTabWithExitedProcess.
            if (newSession.ConnectionType == ConnectionTypeEnum.SCP || 
                newSession.ConnectionType == ConnectionTypeEnum.SFTP ||
                newSession.ConnectionType == ConnectionTypeEnum.FTP)
                newTab = CreateFileTransferTab(newSession, newCredentials, newAuthScript, this.mainWindowInstance);
            else
            {
                newTab = CreatePuttyTab(newSession, newCredentials, newAuthScript, this.mainWindowInstance);
                newTab.PuttyProcessExited += new EventHandler(RemoveTabWithExitedProcess);
            }

            return newTab;
        }

        public PuttyTabViewModel CreatePuttyTab(Session session, Credentials credentials, AuthenticateScript script, MainWindow mainWindow, bool connectAsync = true)
        {
            log.Debug("CreatePuttyTab()");
            var puttyTabVM = new PuttyTabViewModel(mainWindow, session, credentials, script, connectAsync)
            {
                TabName = session.SessionName,
                TabColor = session.Color,
                TabColorVisibility = Visibility.Visible,
                MainWindow = mainWindow
            };
            // Counts each tab opened for the session. The PuttyProcessID recorded next is whatever
            // the tab holds right after construction.
            session.OpenCounter++;
            this.ProcessesIDs.Add(puttyTabVM.PuttyProcessID);

            return puttyTabVM;
        }

        public FileTransferViewModel CreateFileTransferTab(Session session, Credentials credentials, AuthenticateScript script, MainWindow mainWindow, bool connectAsync = true)
        {
            log.Debug("CreatePuttyTab()");

            FileTransferViewModel fileTransferTabVM = new FileTransferViewModel(mainWindowInstance, session, credentials, script, connectAsync);
            fileTransferTabVM.TabName = session.SessionName;
            fileTransferTabVM.TabColor = session.Color;
            fileTransferTabVM.TabColorVisibility = Visibility.Visible;
            fileTransferTabVM.MainWindow = mainWindow;
            // Raises the session's open count the same way CreatePuttyTab does, but records no
            // process ID.
            session.OpenCounter++;

            return fileTransferTabVM;
        }

        public OverviewTabViewModel CreateOverviewTab()
        {
            return new OverviewTabViewModel(this.mainWindowInstance)
            {
                TabName = "Overview"
            };
        }

        public NewSessionTabViewModel CreateNewSessionTab(Session session, Credentials credentials)
        {
            return new NewSessionTabViewModel(this.mainWindowInstance, session, credentials)
            {
                TabName = "New session"
            };
        }

        public ScriptingTabViewModel CreateNewScriptingTab()
        {
            return new ScriptingTabViewModel(this.mainWindowInstance)
            {
                TabName = "Scripting"
            };
        }

        public VM_Settings.SettingsViewModel CreateSettingsTab()
        {
            return new VM_Settings.SettingsViewModel(this.mainWindowInstance)
            {
                TabName = "Settings"
            };
        }

        /// <summary>
        /// This lookup and the ones below use the first SettingsViewModel in ItemCollection.
        /// </summary>
        public bool SettingsTabExist()
        {
            return ItemCollection.FirstOrDefault(i => i is VM_Settings.SettingsViewModel) != null;
        }

        public void SelectSettingsTab()
        {
            // If there is no settings tab, this sets SelectedTab to null, which deactivates the
            // current tab.
            this.SelectedTab = ItemCollection.FirstOrDefault(i => i is VM_Settings.SettingsViewModel);
        }

        public VM_Settings.SettingsViewModel GetSettingsTab()
        {
            return ItemCollection.FirstOrDefault(i => i is VM_Settings.SettingsViewModel) as VM_Settings.SettingsViewModel;
        }

        public void RemoveSettingsTab()
        {
            if (SettingsTabExist())
            {
                // The removal triggers Cleanup on the settings tab through the collection handler.
                ItemCollection.Remove(ItemCollection.FirstOrDefault(i => i is VM_Settings.SettingsViewModel));
            }
        }

        public ObservableCollection<Credentials> GetCredentials()
        {
            log.Debug("GetCredentials()");
            return this.Credentials;
        }

        public ObservableCollection<Session> GetSessions()
        {
            log.Debug("GetSessions()");
            return this.Sessions;
        }

        public ObservableCollection<AuthenticateScript> GetAuthScript()
        {
            log.Debug("GetSessions()");
            return this.AuthScripts;
        }

        public ObservableCollection<Brush> GetSessionColors()
        {
            log.Debug("GetSessionColors()");
            return this.SessionColors;
        }

        public void SetCredentials(ObservableCollection<Credentials> list)
        {
            log.Debug("SetCredentials()");
            // Replaces the collection on AppViewModel. Anything still holding the old collection
            // keeps the old list.
            this.Credentials = list;
        }

        public void SetSessions(ObservableCollection<Session> list)
        {
            log.Debug("SetSessions()");
            this.Sessions = list;
        }

        /// <summary>
        /// Puts newTab in the selected tab's place, keeping its position and TabNumber. SelectedTab
        /// must be non-null and in ItemCollection whenever tabs exist; otherwise reading TabNumber
        /// throws or the index is -1.
        /// </summary>
        public void SwitchTabs(TabBase newTab)
        {
            log.Debug("SwitchTabs");

            if (ItemCollection.Count > 0)
            {
                var previousTab = this.SelectedTab;
                int index = this.ItemCollection.IndexOf(previousTab);

                // Set the TabNumber of newtab to the TabNumber of previousTab
                newTab.TabNumber = previousTab.TabNumber;

                // Replace the previous Tab in the collection
                ItemCollection[index] = newTab;

                this.SelectedTab = newTab;
            }
            else
            {
                // With no tabs, the new tab is appended instead. The collection handler leaves its
                // TabNumber as given because it is the only tab.
                this.ItemCollection.Add(newTab);
                this.SelectedTab = newTab;
            }
            
        }

        public void AddNewTab(TabBase newTab)
        {
            // Appends newTab, which gets the next TabNumber from the collection handler when other
            // tabs exist, and selects it.
            this.ItemCollection.Add(newTab);
            this.SelectedTab = newTab;
        }
    }
}
