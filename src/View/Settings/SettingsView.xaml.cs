using System.Windows.Controls;

namespace VelmeVex.View.Settings
{
    /// <summary>
    /// The settings tab's content; its DataContext is the SettingsViewModel.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
