// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary): only the shortcut members
// this program uses. Where the shell's own shortcut object exists (the WScript.Shell ProgID, on Windows),
// Save creates and saves the .lnk shortcut through it, late-bound; where it does not (Mono), Save writes a
// plain text file instead, at the shortcut's path, with one Key=Value line per field.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        string Arguments { get; set; }
        void Save();
    }

    public class WshShell
    {
        /// <summary>Returns an unsaved shortcut for the given path; nothing is written until Save.</summary>
        public object CreateShortcut(string pathLink) => new WshShortcut(pathLink);
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string path;

        public WshShortcut(string path)
        {
            this.path = path;
        }

        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }

        /// <summary>Saves the shortcut through the shell's shortcut object, or writes the text file where that
        /// object does not exist; either way at the shortcut's path, whose folder must already exist.</summary>
        public void Save()
        {
            // Mono has no unmanaged activation: GetTypeFromProgID throws there instead of returning null.
            var shellType = Type.GetType("Mono.Runtime") == null ? Type.GetTypeFromProgID("WScript.Shell") : null;
            if (shellType != null)
            {
                dynamic shortcut = ((dynamic)Activator.CreateInstance(shellType)).CreateShortcut(path);
                shortcut.Description = Description;
                shortcut.IconLocation = IconLocation;
                shortcut.TargetPath = TargetPath;
                shortcut.Arguments = Arguments;
                shortcut.Save();
                return;
            }
            File.WriteAllLines(path, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "Description=" + Description,
                "IconLocation=" + IconLocation,
            });
        }
    }
}
