using log4net;
using VelmeVex.Utilities;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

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
    }
}
