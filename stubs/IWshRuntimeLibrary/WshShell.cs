// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary): only the shortcut members
// this program uses. A real .lnk shortcut is written by the Windows shell; this stand-in writes a
// plain text file instead, at the shortcut's path, with one Key=Value line per field.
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

        /// <summary>Writes the text file at the shortcut's path; the folder must already exist.</summary>
        public void Save()
        {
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
