/*
 * Displays help text supplied by the caller and closes the window when OK is clicked.
 */
using System.Windows;
namespace VelmeVex
{
    /// <summary>
    /// Interaction logic for HelpCommandLineDialog.xaml
    /// </summary>
    public partial class HelpCommandLineDialog : Window
    {
        public HelpCommandLineDialog(string helptext)
        {
            InitializeComponent();
            Help.Text = helptext;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
