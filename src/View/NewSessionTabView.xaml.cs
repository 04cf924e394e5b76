using System.Windows;
using System.Windows.Controls;
using VelmeVex.ViewModel;

namespace VelmeVex.View
{
    /// <summary>
    /// The form of a new session tab. A PasswordBox cannot be bound, so its text is handed to the
    /// view model here.
    /// </summary>
    public partial class NewSessionTabView : UserControl
    {
        public NewSessionTabView()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is NewSessionTabViewModel vm)
            {
                vm.Password = PasswordBox.Password;
            }
        }

        private void PassphraseBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is NewSessionTabViewModel vm)
            {
                vm.Passphrase = PassphraseBox.Password;
            }
        }

        /// <summary>
        /// The view can be reused for another new-session tab: the boxes then show that tab's
        /// values.
        /// </summary>
        private void NewSessionTabView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is NewSessionTabViewModel vm)
            {
                var password = vm.Password ?? "";
                var passphrase = vm.Passphrase ?? "";
                PasswordBox.Password = password;
                PassphraseBox.Password = passphrase;
            }
        }
    }
}
