namespace Valnetra.Installer
{
    /// <summary>
    /// What InstallerEngine.Install is asked to do.
    /// </summary>
    internal sealed class InstallOptions
    {
        public string Destination { get; set; }
        public bool CreateDesktopShortcut { get; set; }
        public bool CreateStartMenuShortcut { get; set; }
        public bool LaunchAfterInstall { get; set; }
    }

    /// <summary>
    /// Where InstallerEngine.Install put the app and its uninstaller.
    /// </summary>
    internal sealed class InstallResult
    {
        public string ExecutablePath { get; set; }
        public string UninstallerPath { get; set; }
        public string InstallDirectory { get; set; }
    }
}
