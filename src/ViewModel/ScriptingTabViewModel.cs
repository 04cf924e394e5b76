using System.Collections.ObjectModel;
using System.Reflection;
using log4net;
using VelmeVex.Model;

namespace VelmeVex.ViewModel
{
    /// <summary>
    /// The scripting tab: the saved scripts that a session can run after authentication.
    /// </summary>
    public class ScriptingTabViewModel : TabBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ScriptingTabViewModel(MainWindow mainWindow) : base(mainWindow)
        {
            log.Debug("ScriptingTabViewModel(MainWindow mainWindow)");
        }

        public ObservableCollection<AuthenticateScript> Scripts => MainWindow.AppViewModel.AuthScripts;
    }
}
