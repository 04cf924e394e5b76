using System.Windows.Controls;

namespace VelmeVex.View
{
    /// <summary>
    /// The scripting tab's content; its DataContext is the ScriptingTabViewModel.
    /// </summary>
    public partial class ScriptingTabView : UserControl
    {
        public ScriptingTabView()
        {
            InitializeComponent();
        }
    }
}
