using System.Windows;
using System.Windows.Controls;
using VelmeVex.ViewModel;

namespace VelmeVex.View
{
    /// <summary>
    /// Hosts the tab's WinForms panel, into which putty's window is reparented.
    /// </summary>
    public partial class PuttyTabView : UserControl
    {
        public PuttyTabView()
        {
            InitializeComponent();
        }

        private void ShowPanel()
        {
            var panel = (DataContext as TabBase)?.Panel;
            if (host.Child != panel)
            {
                host.Child = panel;
            }
        }

        private void PuttyTabView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsLoaded)
            {
                ShowPanel();
            }
        }

        private void PuttyTabView_Loaded(object sender, RoutedEventArgs e)
        {
            ShowPanel();
        }

        private void PuttyTabView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detached, so the panel (and putty inside it) is not disposed with the host; the tab
            // shows it again when it is selected.
            host.Child = null;
        }
    }
}
