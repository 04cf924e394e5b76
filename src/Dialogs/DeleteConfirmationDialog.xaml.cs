using System.Windows;
using System.Windows.Media;

namespace VelmeVex
{
    /// <summary>
    /// Asks before deleting. Confirmed is true only when Delete closed it; Cancel is the default
    /// button, so Enter does not delete. isError gives the dialog the look of an error (a red
    /// "Error" heading and title), as in ConfirmationDialog.
    /// </summary>
    public partial class DeleteConfirmationDialog : Window
    {
        public bool Confirmed { get; private set; }

        public DeleteConfirmationDialog(Window owner, string message, bool isError)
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

        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            // Set before closing: the Closing handlers run before ShowDialog returns.
            Confirmed = true;
            DialogResult = true;
        }
    }
}
