using System.Windows.Controls;

namespace VelmeVex.View
{
    /// <summary>
    /// The overview tab's content; its DataContext is the OverviewTabViewModel.
    /// </summary>
    public partial class OverviewTabView : UserControl
    {
        public OverviewTabView()
        {
            InitializeComponent();
        }
    }
}
