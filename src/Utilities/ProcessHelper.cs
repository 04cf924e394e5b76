using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using log4net;

namespace VelmeVex.Utilities
{
    public static class ProcessHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Kills the process with the given id; a process that has already ended is only logged.
        /// </summary>
        public static void KillProcess(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    process.Kill();
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // GetProcessById throws ArgumentException for an id that is not running, Kill
                // throws InvalidOperationException when the process has just exited.
                log.Debug($"Process {pid} is not running", ex);
            }
        }

        /// <summary>
        /// Kills the whole process tree below pid, children before their parents. The process
        /// rootPid is left running, so a process can kill everything it started and stay alive.
        /// </summary>
        public static void KillProcessChildren(int pid, int rootPid)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_Process WHERE ParentProcessID=" + pid))
            using (ManagementObjectCollection children = searcher.Get())
            {
                foreach (ManagementObject child in children)
                {
                    int childPid = Convert.ToInt32(child["ProcessID"]);
                    child.Dispose();

                    KillProcessChildren(childPid, rootPid);
                    if (childPid != rootPid)
                    {
                        log.Debug($"Killing child process {childPid} of {pid}");
                        KillProcess(childPid);
                    }
                }
            }
        }
    }
}
