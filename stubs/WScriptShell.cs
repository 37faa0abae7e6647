// Stand-in for Windows' WScript.Shell COM component, which Mono cannot activate: only the members
// that Setup.Shortcut() calls. Save() writes the shortcut's values as plain text lines.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    public class Shortcut
    {
        private readonly string path;

        public Shortcut(string path) { this.path = path; }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[] { TargetPath, Arguments, WorkingDirectory, IconLocation });
        }
    }
}
