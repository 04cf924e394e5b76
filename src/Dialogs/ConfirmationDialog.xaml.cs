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

            CenterOver(this, owner);

            MessageText.Text = message;

            if (isError)
            {
                Title = "Error";
                HeadingText.Text = "Error";
                HeadingText.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Centres a dialog over its owner, or over the screen while the owner is not shown yet: a
        /// window can only be an owner once it has been shown.
        /// </summary>
        internal static void CenterOver(Window dialog, Window owner)
        {
            if (owner != null && owner.IsLoaded)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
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
