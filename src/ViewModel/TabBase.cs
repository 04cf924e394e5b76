/*
 * Holds what every main-window tab shares: the values the tab strip shows, the session,
 * credentials and script a connection tab was made with, the putty and pageant process data, and a
 * WinForms panel created with each tab. Activate and Deactivate only log and hand over to
 * ActivateTab and DeactivateTab, which subclasses override. The base activation clears the red
 * underline that ProcessExited sets when a connection ends on a tab that is not selected. Cleanup
 * disposes the panel before the base cleanup runs.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight.Command;
using log4net;
using VelmeVex.BaseClasses;
using VelmeVex.Model;

namespace VelmeVex.ViewModel
{
    public enum ConnectionState
    {
        Connecting,
        Connected,
        Disconnected
    }

    /// <summary>
    /// Base of every tab of the main window: what the tab strip shows, the connection that a
    /// terminal or file-transfer tab holds, and the WinForms panel that a terminal is embedded in.
    /// </summary>
    public abstract class TabBase : ValidatableViewModelBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string tabName;
        private int tabNumber;
        private Brush tabColor;
        private Visibility tabColorVisibility = Visibility.Collapsed;
        private ImageSource tabIcon;
        private Visibility tabIconVisibility = Visibility.Collapsed;
        private Brush underlineColor = Brushes.Transparent;
        private string errorMessage;
        /// <summary>
        /// A new tab starts as Connected, so IsDisconnected is false until a subclass or caller
        /// sets Disconnected.
        /// </summary>
        private ConnectionState state = ConnectionState.Connected;

        protected TabBase(MainWindow mainWindow)
        {
            MainWindow = mainWindow;
            // Each tab gets its own panel that fills its host; Cleanup disposes it, so it must not
            // be shared between tabs.
            Panel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill };
        }

        public MainWindow MainWindow { get; set; }

        public string TabName
        {
            get => tabName;
            set
            {
                Set(() => TabName, ref tabName, value);
                // WindowTitle is computed from TabName and has no setter, so its change has to be
                // raised here by hand, even when Set found the name unchanged.
                RaisePropertyChanged(() => WindowTitle);
            }
        }

        public int TabNumber
        {
            get => tabNumber;
            set => Set(() => TabNumber, ref tabNumber, value);
        }

        public Brush TabColor
        {
            get => tabColor;
            set => Set(() => TabColor, ref tabColor, value);
        }

        public Visibility TabColorVisibility
        {
            get => tabColorVisibility;
            set => Set(() => TabColorVisibility, ref tabColorVisibility, value);
        }

        public ImageSource TabIcon
        {
            get => tabIcon;
            set => Set(() => TabIcon, ref tabIcon, value);
        }

        public Visibility TabIconVisibility
        {
            get => tabIconVisibility;
            set => Set(() => TabIconVisibility, ref tabIconVisibility, value);
        }

        /// <summary>
        /// The line under the tab's name: red once the tab's connection has ended, until the tab
        /// is looked at or reconnected.
        /// </summary>
        public Brush UnderlineColor
        {
            get => underlineColor;
            set => Set(() => UnderlineColor, ref underlineColor, value);
        }

        public virtual string WindowTitle => TabName;

        public string ErrorMessage
        {
            get => errorMessage;
            set => Set(() => ErrorMessage, ref errorMessage, value);
        }

        public ConnectionState State
        {
            get => state;
            set
            {
                Set(() => State, ref state, value);
                // Both properties are computed, and an override of DuplicateTabCommandVisible may
                // depend on State, so bindings learn of a change only through these two calls.
                RaisePropertyChanged(() => IsDisconnected);
                RaisePropertyChanged(() => DuplicateTabCommandVisible);
            }
        }

        public bool IsDisconnected => State == ConnectionState.Disconnected;

        public Session Session { get; set; }

        public Credentials Credentials { get; set; }

        public AuthenticateScript AuthenticateScript { get; set; }

        public int PuttyProcessID { get; set; }

        public Process PageantProcess { get; set; }

        public int PageantProcessID { get; set; }

        /// <summary>
        /// The terminal tab's view hosts this panel; putty's window is reparented into it.
        /// </summary>
        public System.Windows.Forms.Panel Panel { get; }

        public RelayCommand ReconnectCommand { get; set; }

        public RelayCommand DuplicateTabCommand { get; set; }

        public virtual bool ReconnectCommandVisible => false;

        public virtual bool DuplicateTabCommandVisible => false;

        /// <summary>
        /// Raised with the exited Process as sender.
        /// </summary>
        public event EventHandler PuttyProcessExited;

        public void Activate()
        {
            log.Debug($"Activating tab {TabName}");
            ActivateTab();
        }

        public void Deactivate()
        {
            log.Debug($"Deactivating tab {TabName}");
            DeactivateTab();
        }

        /// <summary>
        /// Overrides replace this step, so an override that does not call base leaves the underline
        /// as it is; the overview tab's override is one of these.
        /// </summary>
        protected virtual void ActivateTab()
        {
            ResetUnderlineColor(this);
        }

        protected virtual void DeactivateTab()
        {
            log.Debug($"Tab {TabName} has nothing to hide");
        }

        /// <summary>
        /// Forwards the event unchanged, so handlers receive the exited Process as sender and not
        /// this tab.
        /// </summary>
        public void PuttyProcess_Exited(object sender, EventArgs e)
        {
            PuttyProcessExited?.Invoke(sender, e);
        }

        /// <summary>
        /// Marks a tab whose connection has ended, unless it is the one being looked at.
        /// </summary>
        public void ProcessExited(TabBase tab)
        {
            // With no window or window view model, the left side is null and differs from the tab,
            // so the tab is marked red. For example, a tab whose putty exits while another tab is
            // selected turns red, and the selected tab stays as it is.
            if (tab.MainWindow?.VmMainWindow?.SelectedTab != tab)
            {
                tab.UnderlineColor = Brushes.Red;
            }
        }

        public void ResetUnderlineColor(TabBase tab)
        {
            tab.UnderlineColor = Brushes.Transparent;
        }

        public override void Cleanup()
        {
            // Disposing only a panel that is neither disposed nor being disposed means a second
            // Cleanup call does not dispose it again.
            if (!Panel.IsDisposed && !Panel.Disposing)
            {
                Panel.Dispose();
            }
            base.Cleanup();
        }
    }
}
