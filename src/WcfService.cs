/*
 * Parses argument arrays received through the IWcfService contract into Options and hands them to
 * the first open main window. Parse failures go to App.HandleParseError along with the original
 * arguments.
 */
using System.Linq;
using CommandLine;

namespace VelmeVex
{
    internal class WcfService : IWcfService
    {
        // ReSharper disable once OptionalParameterHierarchyMismatch
        public void PassArguments(string[] args)
        {
            Parser.Default.ParseArguments<Options>(args).WithParsed(ProcessCommandLineArguments)
                .WithNotParsed(errs => App.HandleParseError(errs, args));
        }

        private void ProcessCommandLineArguments(Options opts)
        {
            // If every main window is closed, mw is null and the parsed options are dropped
            // without notice.
            var mw = App.mainWindows.FirstOrDefault(t => !t.IsWindowClosed);
            mw?.ProcessCommandLineArguments(opts);
        }
    }
}
