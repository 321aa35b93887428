using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valnetra.Installer
{
    /// <summary>
    /// Undoes what the setup's InstallerEngine.Install wrote: the files of its manifest, the two
    /// shortcuts and the uninstall entry. Projects and assets live elsewhere and are not touched.
    /// </summary>
    static class UninstallEngine
    {
        const string ManifestName = "install-manifest.txt";
        const string MarkerName = ".valnetra-install";
        const string ShortcutName = "mirovia VALNETRA Studio.lnk";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALNETRAStudio";

        internal static void RemoveFiles(string directory, Action<int, string> report, Func<bool> cancelled)
        {
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string manifest = Path.Combine(root, ManifestName);
            // Without the marker and the manifest of a finished install nothing here is ours, so
            // nothing is deleted.
            if (!File.Exists(Path.Combine(root, MarkerName)) || !File.Exists(manifest))
            {
                throw new InvalidOperationException("此文件夹中没有极物的安装，未删除任何文件。");
            }

            List<string> files = new List<string>();
            foreach (string line in File.ReadAllLines(manifest))
            {
                if (line.Trim().Length > 0) files.Add(line.Trim());
            }
            // The marker and the manifest go last, so a run that stops half way can be started
            // again.
            files.Remove(MarkerName);
            files.Remove(ManifestName);
            files.Add(MarkerName);
            files.Add(ManifestName);

            // The running Uninstall.exe is locked on Windows; ScheduleDirectoryRemoval takes it.
            string self = Path.GetFullPath(Application.ExecutablePath);
            for (int index = 0; index < files.Count; index++)
            {
                if (cancelled()) throw new OperationCanceledException();
                report(5 + index * 80 / files.Count, "正在移除应用文件");
                string path = Path.Combine(root, files[index]);
                if (string.Equals(path, self, StringComparison.OrdinalIgnoreCase)) continue;
                File.Delete(path);
                // Folders the payload brought are removed once they are empty.
                string folder = Path.GetDirectoryName(path);
                while (folder.Length > root.Length && Directory.Exists(folder)
                    && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                    folder = Path.GetDirectoryName(folder);
                }
            }

            if (cancelled()) throw new OperationCanceledException();
            report(88, "正在移除快捷方式");
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName));
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName));

            report(95, "正在移除卸载信息");
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            report(100, "卸载完成");
        }

        /// <summary>
        /// Removes the install folder. Where the running Uninstall.exe still holds its file
        /// (Windows), a hidden shell waits a moment for this process to exit and removes the rest.
        /// </summary>
        internal static void ScheduleDirectoryRemoval(string directory)
        {
            try
            {
                Directory.Delete(directory, true);
                return;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak > nul & rd /s /q \"" + directory + "\"");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            // The shell must not sit in the folder it removes.
            info.WorkingDirectory = Path.GetTempPath();
            Process.Start(info);
        }
    }
}
