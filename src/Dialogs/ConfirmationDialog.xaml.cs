using System.Windows;
using System.Windows.Media;

namespace VelmeVex
{
    /// <summary>
    /// Shows a message with OK and Cancel. Used as a plain message box and as a yes/no question:
    /// Confirmed is true only when OK closed it. isError gives the dialog the look of an error (a
    /// red "Error" heading and title).
    /// </summary>
    public partial class ConfirmationDialog : Window
    {
        public bool Confirmed { get; private set; }

        public ConfirmationDialog(Window owner, string message, bool isError = false)
        {
            InitializeComponent();

            // A window can only be an owner once it has been shown.
            if (owner != null && owner.IsLoaded)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            MessageText.Text = message;

            if (isError)
            {
                Title = "Error";
                HeadingText.Text = "Error";
                HeadingText.Foreground = Brushes.Red;
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Set before closing: the Closing handlers run before ShowDialog returns.
            Confirmed = true;
            DialogResult = true;
        }
    }
}
