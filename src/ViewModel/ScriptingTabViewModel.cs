using System.Reflection;
using log4net;

namespace VelmeVex.ViewModel
{
    /// <summary>
    /// The scripting tab that MainWindowBase.CreateNewScriptingTab makes; nothing opens it.
    /// </summary>
    public class ScriptingTabViewModel : TabBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ScriptingTabViewModel(MainWindow mainWindow) : base(mainWindow)
        {
            log.Debug("ScriptingTabViewModel(MainWindow mainWindow)");
        }
    }
}
