using System.ComponentModel;
using System.Windows;
using VelmeVex.OptIn;
using VelmeVex.ViewModel.OptIn;

namespace VelmeVex.View
{
    /// <summary>
    /// Asks for the e-mail address and cannot be closed until the user has opted in; Continue
    /// runs the view model's ContinueCommand with this window, which closes it once the address
    /// is saved.
    /// </summary>
    public partial class RequiredOptInDialog : Window
    {
        private readonly IOptInManager manager;

        internal RequiredOptInDialog(IOptInManager manager)
        {
            InitializeComponent();
            this.manager = manager;
            DataContext = new RequiredOptInViewModel();
            Closing += RequiredOptInDialog_Closing;
        }

        private void RequiredOptInDialog_Closing(object sender, CancelEventArgs e)
        {
            // The view model sets HasUserOptedIn before it closes the window; any other close,
            // such as the window's X, is refused until then.
            if (!manager.HasUserOptedIn)
            {
                e.Cancel = true;
            }
        }
    }
}
