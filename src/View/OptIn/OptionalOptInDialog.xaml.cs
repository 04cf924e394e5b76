using System.Windows;
using VelmeVex.OptIn;
using VelmeVex.ViewModel.OptIn;

namespace VelmeVex.View
{
    /// <summary>
    /// Offers the e-mail opt-in. Continue runs the view model's ContinueCommand with this window:
    /// with the box ticked it saves the address, unticked it records the skip. Closing with the
    /// window's X sets neither flag, so the manager shows the dialog again at the next start.
    /// </summary>
    public partial class OptionalOptInDialog : Window
    {
        internal OptionalOptInDialog(IOptInManager manager)
        {
            InitializeComponent();
            DataContext = new OptionalOptInViewModel();
        }
    }
}
