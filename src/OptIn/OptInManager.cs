/*
 * Tracks whether the user opted in or skipped the prompt as flags kept through the injected
 * registry, and reads the enable and required switches from app settings.
 */
using System.Configuration;

namespace VelmeVex.OptIn
{
    internal sealed class OptInManager : IOptInManager
    {
        private IOptInRegistry registry;

        public OptInManager(IOptInRegistry registry)
        {
            this.registry = registry;
        }

        public bool HasUserOptedIn
        {
            get { return registry.GetBoolean("HasUserOptedIn"); }
            set { registry.Set("HasUserOptedIn", value); }
        }

        public bool HasUserSkippedOptIn
        {
            get { return registry.GetBoolean("HasUserSkippedOptIn"); }
            set { registry.Set("HasUserSkippedOptIn", value); }
        }

        public bool ShouldShowOptInDialog
        {
            // The dialog is due only while neither flag is set; setting either one suppresses it.
            get { return !HasUserOptedIn && !HasUserSkippedOptIn; }
        }

        public bool IsOptInEnabled
        {
            get
            {
                bool optInEnabled = false;
                // A missing or unparseable setting leaves the flag false; parsing ignores case, so
                // "TRUE" enables it.
                bool.TryParse(ConfigurationManager.AppSettings["OptInIsEnabled"], out optInEnabled);
                return optInEnabled;
            }
        }

        public bool IsOptInRequired
        {
            get
            {
                bool optInRequired = false;
                bool.TryParse(ConfigurationManager.AppSettings["OptInIsRequired"], out optInRequired);
                return optInRequired;
            }
        }
    }
}
