using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using GalaSoft.MvvmLight.Command;
using log4net;
using VelmeVex.Model;
using VelmeVex.Utilities;

namespace VelmeVex.ViewModel
{
    /// <summary>
    /// The tab a window starts with: the saved sessions, from which one is opened in place of this
    /// tab, and the way to a new session.
    /// </summary>
    public class OverviewTabViewModel : TabBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OverviewTabViewModel(MainWindow mainWindow) : base(mainWindow)
        {
            log.Debug("OverviewTabViewModel(MainWindow mainWindow)");

            // A view of its own, sorted by name, so that the settings list's order and selection
            // stay untouched; it follows sessions being added and removed.
            Sessions = new ListCollectionView(mainWindow.AppViewModel.Sessions);
            Sessions.SortDescriptions.Add(new SortDescription(nameof(Session.SessionName), ListSortDirection.Ascending));

            OpenSessionCommand = new RelayCommand<Session>(OpenSession);
            NewSessionCommand = new RelayCommand(() => MainWindow.VmMainWindow.AddNewSessionTab());
        }

        public ICollectionView Sessions { get; }

        public RelayCommand<Session> OpenSessionCommand { get; }

        public RelayCommand NewSessionCommand { get; }

        /// <summary>
        /// Opens the saved session in a tab that takes this overview's place. The session is
        /// already saved, so it is not added again.
        /// </summary>
        private void OpenSession(Session session)
        {
            if (session == null)
            {
                return;
            }

            log.Debug($"OpenSession({session.SessionName})");
            MainWindow.VmMainWindow.SwitchTabs(CreateSessionTab(MainWindow, session));
        }

        /// <summary>
        /// Makes the tab for a saved session with its saved credentials and script. The tab is not
        /// added to the window.
        /// </summary>
        public static TabBase CreateSessionTab(MainWindow mainWindow, Session session)
        {
            var credentials = mainWindow.AppViewModel.Credentials.FirstOrDefault(c => c.Id == session.CredentialsID);
            var script = mainWindow.AppViewModel.AuthScripts.FirstOrDefault(s => s.Id == session.AuthenticateScript);

            session.LastTimeOpen = DateTime.Now;

            return mainWindow.VmMainWindow.CreateSessionTab(session, credentials, script);
        }

        protected override void ActivateTab()
        {
            // Sessions are plain objects, so names edited in the settings tab show after a refresh.
            Sessions.Refresh();

            // The window is brought forward only when it has a handle and is not already in front.
            if (MainWindow != null && MainWindow.Handle != IntPtr.Zero && Win32.GetForegroundWindow() != MainWindow.Handle)
            {
                Win32.SetForegroundWindow(MainWindow.Handle);
            }
        }
    }
}
