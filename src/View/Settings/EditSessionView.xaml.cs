using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VelmeVex.ViewModel.VM_Settings;

namespace VelmeVex.View.Settings
{
    /// <summary>
    /// The session editor of the settings tab; its DataContext is the EditSessionViewModel.
    /// A PasswordBox cannot be bound, so the password and passphrase are copied both ways here.
    /// </summary>
    public partial class EditSessionView : UserControl
    {
        public EditSessionView()
        {
            InitializeComponent();
            DataContextChanged += EditSessionView_DataContextChanged;
        }

        private EditSessionViewModel ViewModel => DataContext as EditSessionViewModel;

        private void EditSessionView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldViewModel)
            {
                PropertyChangedEventManager.RemoveHandler(oldViewModel, ViewModel_PropertyChanged, string.Empty);
            }

            if (e.NewValue is INotifyPropertyChanged newViewModel)
            {
                PropertyChangedEventManager.AddHandler(newViewModel, ViewModel_PropertyChanged, string.Empty);
                ShowPasswords();
            }
        }

        // A new or loaded session replaces the edited credentials, which is announced as a change
        // of Password and Passphrase.
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EditSessionViewModel.Password) || e.PropertyName == nameof(EditSessionViewModel.Passphrase))
            {
                ShowPasswords();
            }
        }

        private void ShowPasswords()
        {
            var viewModel = ViewModel;
            if (viewModel == null)
            {
                return;
            }

            if (PasswordBox.Password != (viewModel.Password ?? string.Empty))
            {
                PasswordBox.Password = viewModel.Password ?? string.Empty;
            }

            if (PassphraseBox.Password != (viewModel.Passphrase ?? string.Empty))
            {
                PassphraseBox.Password = viewModel.Passphrase ?? string.Empty;
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null && ViewModel.Password != PasswordBox.Password)
            {
                ViewModel.Password = PasswordBox.Password;
            }
        }

        private void PassphraseBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null && ViewModel.Passphrase != PassphraseBox.Password)
            {
                ViewModel.Passphrase = PassphraseBox.Password;
            }
        }

        // The view model resets the port to the new protocol's default when the user picks a type
        // from the open drop-down; it needs the ComboBox for that.
        private void ConnectionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel?.SelectionChangedCommand.Execute(sender);
        }
    }
}
