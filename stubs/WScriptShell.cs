// Stand-in for the Windows Script Host shell object (ProgID "WScript.Shell"), which is part of the
// Windows host and can't be had off Windows. Setup compiles it in only when built off Windows. It
// answers the calls InstallerEngine.CreateShortcutOnce makes; Save writes the shortcut file as
// plain text with what was set, not in the Windows shell-link format.
using System.IO;
using System.Text;

namespace Valnetra.Installer
{
    internal sealed class WScriptShell
    {
        public WScriptShellLink CreateShortcut(string path)
        {
            return new WScriptShellLink(path);
        }
    }

    internal sealed class WScriptShellLink
    {
        private readonly string path;

        internal WScriptShellLink(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            // Like the desktop of a Windows user, the folder is there before the shortcut.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path,
                "[Shortcut]\r\nTargetPath=" + TargetPath + "\r\nWorkingDirectory=" + WorkingDirectory
                + "\r\nIconLocation=" + IconLocation + "\r\nDescription=" + Description + "\r\n",
                new UTF8Encoding(false));
        }
    }
}
