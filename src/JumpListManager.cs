/*
 * Rebuilds the taskbar jump list and a matching Start Menu folder of shortcuts from the session
 * list. SetNewJumpList first clears the current jump list and wipes and recreates the Start Menu
 * folder. It then adds tasks for the ten most-opened sessions plus an Overview task, and writes
 * one shortcut per session plus an Overview shortcut. Finally it installs the new list on the
 * current Application. Each session entry starts this executable with "-i <id>", and Overview
 * starts it with no arguments. Folder and shortcut errors are logged and swallowed, so the jump
 * list is still set.
 */
using IWshRuntimeLibrary;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Shell;

namespace VelmeVex
{
    class JumpListManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Deleting recursively and then recreating the folder removes shortcuts for sessions that
        /// no longer exist; any error is logged and the method returns without rethrowing.
        /// </summary>
        private static void DeletePreviousShortcuts()
        {
            try
            {
                var StartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Solar-PuTTY");
                log.Info("Checking " + StartMenuPath);
                if (Directory.Exists(StartMenuPath))
                {
                    Directory.Delete(StartMenuPath, true);
                }
                log.Info("Creating " + StartMenuPath);
                Directory.CreateDirectory(StartMenuPath);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        private static void AddShortcut(string pathToExe, string arguments, string name, string host)
        {
            try
            {
                var StartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Solar-PuTTY");
                var pathToShortcut = Path.Combine(StartMenuPath, "Solar-Putty " + name + " " + host.Replace(":","-") + ".lnk");
                var shell = new WshShell();
                var shortcut = (IWshShortcut)shell.CreateShortcut(pathToShortcut);
                shortcut.Description = name;
                shortcut.IconLocation = pathToExe;
                shortcut.TargetPath = pathToExe;
                shortcut.Arguments = arguments;
                shortcut.Save();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        private static void ClearJumpList()
        {
            log.Debug("func call");
            JumpList jumpList = JumpList.GetJumpList(Application.Current);

            // GetJumpList returns null when no jump list has been set on the application, so there
            // is nothing to clear.
            if (jumpList == null)
            {
                log.Debug("app has no jumplist");
                return;
            }
            jumpList.JumpItems.Clear();
            jumpList.Apply();
            
            log.Debug("func ret");
        }
        internal static void SetNewJumpList(ObservableCollection<Model.Session> sessions)
        {
            log.Debug("func call");
            ClearJumpList();
            DeletePreviousShortcuts();

            JumpList jumpList = new JumpList();
            // Sessions with the highest OpenCounter come first, and Take(10) caps the taskbar
            // entries, while the Start Menu loop below covers every session.
            foreach (var session in sessions.OrderByDescending(t => t.OpenCounter).Take(10))
            {
                var args = string.Format("-i {0}", session.Id);
                JumpTask jumpTask = new JumpTask
                {
                    ApplicationPath = System.Reflection.Assembly.GetExecutingAssembly().Location,
                    Arguments = args,
                    IconResourcePath = System.Reflection.Assembly.GetExecutingAssembly().Location,
                    Title = session.SessionName,
                    Description = session.Ip,
                    CustomCategory = "Frequently used"
                };
                jumpList.JumpItems.Add(jumpTask);
            }
            var task = new JumpTask
            {
                ApplicationPath = System.Reflection.Assembly.GetExecutingAssembly().Location,
                Arguments = "",
                IconResourcePath = System.Reflection.Assembly.GetExecutingAssembly().Location,
                Title = "Overview",
                Description =  "Overview",
                CustomCategory = "Frequently used"
            };
            jumpList.JumpItems.Add(task);
            
            foreach (var session in sessions.OrderByDescending(t => t.OpenCounter))
            {
                var args = string.Format("-i {0}", session.Id);
                var name = session.SessionName;
                // Removes the characters Windows forbids in file names so that the path built in
                // AddShortcut is valid, e.g. "web/prod" becomes "webprod".
                name = name.Replace("<", "");
                name = name.Replace(">", "");
                name = name.Replace(":", "");
                name = name.Replace("\"", "");
                name = name.Replace("/", "");
                name = name.Replace("\\", "");
                name = name.Replace("|", "");
                name = name.Replace("?", "");
                name = name.Replace("*", "");
                AddShortcut(System.Reflection.Assembly.GetExecutingAssembly().Location, args, name, session.Ip);
            }
            // Because the host is empty, the file becomes "Solar-Putty Solar-Putty Overview .lnk",
            // and it launches with no arguments like the Overview jump task.
            AddShortcut(System.Reflection.Assembly.GetExecutingAssembly().Location, "", "Solar-Putty Overview", "");
            // Hides the shell-managed Recent and Frequent categories so only the custom
            // "Frequently used" entries appear.
            jumpList.ShowFrequentCategory = false;
            jumpList.ShowRecentCategory = false;
            
            // Assigning the list to Application.Current is the step that puts the new entries in
            // place.
            JumpList.SetJumpList(Application.Current, jumpList);
            log.Debug("func ret");
        }
    }
}
