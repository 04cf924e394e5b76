using System.Windows;

namespace VelmeVex
{
    /// <summary>
    /// Asks for one line of text, or for a password when isPassword is set. Canceled stays true
    /// unless OK closes the dialog, so Closing handlers can read it; Cancel (IsCancel) and the
    /// window's X close it with DialogResult false.
    /// </summary>
    public partial class PromptDialog : Window
    {
        public bool Canceled { get; private set; } = true;

        /// <summary>
        /// The placeholder is the initial, selected text of the text box, so typing replaces it;
        /// for a password it is a grey hint shown while the box is empty.
        /// </summary>
        public PromptDialog(Window owner, string title, string message, string placeholder, bool isPassword)
        {
            InitializeComponent();

            ConfirmationDialog.CenterOver(this, owner);

            Title = title;
            MessageText.Text = message;

            if (isPassword)
            {
                InputTextBox.Visibility = Visibility.Collapsed;
                MyPassword.Visibility = Visibility.Visible;
                PlaceholderText.Text = placeholder;
                PlaceholderText.Visibility = Visibility.Visible;
            }
            else
            {
                InputTextBox.Text = placeholder;
            }

            Loaded += (sender, e) =>
            {
                if (isPassword)
                {
                    MyPassword.Focus();
                }
                else
                {
                    InputTextBox.Focus();
                    InputTextBox.SelectAll();
                }
            };
        }

        private void MyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PlaceholderText.Visibility = string.IsNullOrEmpty(MyPassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Set before closing: the Closing handlers run before ShowDialog returns.
            Canceled = false;
            DialogResult = true;
        }
    }
}
