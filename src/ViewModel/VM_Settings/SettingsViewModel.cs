using log4net;
using VelmeVex.Utilities;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Command;

namespace VelmeVex.ViewModel.VM_Settings
{
    public class SettingsViewModel : TabBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private BitmapImage GearWhite { get; } = NewImage("gear-white.png");

        private BitmapImage GearGray { get; } = NewImage("gear-gray.png");

        public SettingsViewModel(MainWindow mainWindow) : base(mainWindow)
        {
            log.Debug("SettingsViewModel(MainWindow mainWindow) : base(mainWindow)");

            TabIcon = GearWhite;
            TabIconVisibility = Visibility.Visible;

            // The list's events drive the editor: picking a session shows it, "New" empties the
            // form for a new one, deleting hides the form.
            SessionsList = new SettingsItemsListViewModel(mainWindow);
            editSession = new EditSessionViewModel
            {
                MainWindow = mainWindow
            };
            SessionsList.ItemSelected += editSession.ShowSelectedSession;
            SessionsList.NewItemRequested += editSession.CreateNewSession;
            SessionsList.ItemDeleted += editSession.DeleteCurrentSession;

            ChooseLogsFolderCommand = new RelayCommand(OnChooseLogsFolder);
        }

        private readonly EditSessionViewModel editSession;

        public SettingsItemsListViewModel SessionsList { get; }

        /// <summary>
        /// The session editor. EditSessionViewModel is internal, so it is handed out as object;
        /// the view binds to its properties by name.
        /// </summary>
        public object EditSession => editSession;

        /// <summary>
        /// Stored in the registry, so it holds for later starts too, and applied to the running
        /// hot keys at once.
        /// </summary>
        public bool HotKeysDisabled
        {
            get => App.hotKeys.HotKeysDisabled;
            set
            {
                RegistryHelper.SetHotKeysDisabled(value);
                App.hotKeys.HotKeysDisabled = value;
                RaisePropertyChanged(() => HotKeysDisabled);
            }
        }

        /// <summary>
        /// The folder session logs are written to, shared by all windows and saved with the
        /// sessions.
        /// </summary>
        public string LogsFolderDestination
        {
            get => MainWindow.AppViewModel.LogsFolderDestination;
            set
            {
                MainWindow.AppViewModel.LogsFolderDestination = value;
                RaisePropertyChanged(() => LogsFolderDestination);
            }
        }

        public RelayCommand ChooseLogsFolderCommand { get; }

        private void OnChooseLogsFolder()
        {
            log.Debug("OnChooseLogsFolder()");

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Folder for session logs",
                SelectedPath = LogsFolderDestination
            })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    LogsFolderDestination = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Builds a pack URI into this assembly's Images folder, so the file must be compiled in as
        /// a resource.
        /// </summary>
        private static BitmapImage NewImage(string filename)
        {
            return new BitmapImage(new Uri(
                 $"pack://application:,,,/" +
                 $"{Assembly.GetExecutingAssembly().GetName().Name};component/" +
                 $"Images/{filename}", UriKind.Absolute));
        }

        protected override void ActivateTab()
        {
            // Marshals the icon swap onto the UI thread, so activation may be raised from any
            // thread; Invoke blocks until the icon is set before focusing the window.
            Application.Current.Dispatcher.Invoke(new Action(() => TabIcon = GearGray));

            // Skips focusing when the window has no handle yet or already holds the foreground,
            // avoiding a needless SetForegroundWindow call.
            if (MainWindow != null &&
                MainWindow.Handle != IntPtr.Zero &&
                Win32.GetForegroundWindow() != MainWindow.Handle)
            {
                // focus main window
                Win32.SetForegroundWindow(MainWindow.Handle);
            }
        }

        protected override void DeactivateTab()
        {
            Application.Current.Dispatcher.Invoke(new Action(() => TabIcon = GearWhite));
        }

        public Model.Session SelectedSession { get; set; }

        public override void Cleanup()
        {
            // The editor follows the shared credentials; a closed settings tab stops listening.
            MainWindow.AppViewModel.Credentials.CollectionChanged -= editSession.UpdateCredentialsList;
            base.Cleanup();
        }
    }
}
