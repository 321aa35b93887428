/*
 * Keeps the installer's version strings in one place: display text, assembly version, the beta
 * chip label, a marker text block and the setup file name.
 */
namespace Valnetra.Installer
{
    /// <summary>
    /// 安装器版本单一来源。
    /// </summary>
    internal static class AppVersion
    {
        public const string Display = "0.4.46";
        public const string Assembly = "0.4.46.0";
        public const string Chip = "0.4.46  BETA";
        public const string Marker = "VALNETRA Studio\r\nVersion=0.4.46\r\nBrand=mirovia\r\n";
        public const string InstallerFileName = "VALNETRA-Studio-0.4.46-Beta-Setup.exe";
    }
}
