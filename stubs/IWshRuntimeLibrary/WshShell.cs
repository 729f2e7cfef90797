// Stand-in for the COM component Windows Script Host Object Model (IWshRuntimeLibrary), used where there is
// no COM: only what InstallerHelper.CreateShortcut calls. Save writes the shortcut's values as text lines.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string pathLink)
        {
            fullName = pathLink;
        }

        public string TargetPath { get; set; }
        public string IconLocation { get; set; }
        public string WorkingDirectory { get; set; }
        public string Arguments { get; set; }

        public void Save()
        {
            File.WriteAllLines(fullName, new[] { TargetPath, IconLocation, WorkingDirectory, Arguments });
        }
    }
}
