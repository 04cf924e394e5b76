/*
 * Shows the running assembly's version in a window owned by the caller's window and closed by its
 * OK button.
 */
using System.Reflection;
using System.Windows;

namespace VelmeVex
{
    /// <summary>
    /// Shows the program's version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(Window owner)
        {
            InitializeComponent();
            // Setting Owner keeps this window above the window that opened it.
            Owner = owner;
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
