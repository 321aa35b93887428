/*
 * Installs an application for the current user from a zip payload embedded in this assembly.
 * Install checks the destination, closes or refuses copies already running from it, unpacks the
 * payload into a hidden staging folder beside the target, and then swaps that folder into place
 * while keeping any previous install as a backup. Folder moves and shortcut saves are retried
 * while files are locked. After the swap it writes the uninstaller, a marker file, shortcuts, a
 * file manifest and a per-user uninstall registry entry, and it can start the app. A thread-static
 * flag, set by AllowTakingOverRunningApp on the same thread before Install runs, decides whether
 * running processes may be closed. DiagnosticLog is a replaceable sink for messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Valnetra.Installer
{
    internal static class InstallerEngine
    {
        /// <summary>
        /// Resource names are matched exactly by GetManifestResourceStream in
        /// ExtractEmbeddedResource. The uninstall resource is written into the target as
        /// Uninstall.exe.
        /// </summary>
        private const string PayloadResource = "payload.zip";
        private const string UninstallerResource = "uninstall.exe";
        private const string ManifestName = "install-manifest.txt";
        /// <summary>
        /// If this file is present, Install may replace a non-empty destination folder. Install
        /// writes AppVersion.Marker into it after the swap.
        /// </summary>
        private const string MarkerName = ".valnetra-install";
        /// <summary>
        /// 360 MiB is 377,487,360 bytes. Install stops when the drive holding the target has less
        /// free space than this.
        /// </summary>
        internal const long MinimumFreeBytes = 360L * 1024 * 1024;
        /// <summary>
        /// Because the field is thread-static, every thread starts with false. A value set by
        /// AllowTakingOverRunningApp is seen only by Install and MoveDirectoryWithRetry calls made
        /// on that same thread.
        /// </summary>
        [ThreadStatic]
        private static bool canTakeOverRunningApp;

        internal static long GetRequiredBytes()
        {
            // Returns a fixed 300 MiB, which is 314,572,800 bytes.
            return 300L * 1024 * 1024;
        }

        internal static string DefaultDestination()
        {
            // Returns a per-user folder under Local AppData\Programs, so writing there does not
            // need administrator rights.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "VALNETRA Studio");
        }

        internal static long GetAvailableBytes(string path)
        {
            try
            {
                // GetFullPath first resolves a relative path against the current directory. For
                // "D:\Apps\X" the root is "D:\", and the free space reported is that drive's.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root))
                {
                    return 0;
                }
                DriveInfo drive = new DriveInfo(root);
                return drive.AvailableFreeSpace;
            }
            catch
            {
                // Any failure reports 0 bytes, so Install's free-space check treats an unreadable
                // drive as full.
                return 0;
            }
        }

        /// <summary>
        /// Reads the calling thread's copy of the flag.
        /// </summary>
        internal static bool CanTakeOverRunningApp
        {
            get { return canTakeOverRunningApp; }
        }

        internal static void AllowTakingOverRunningApp()
        {
            // Nothing here resets the flag, so it stays true for the rest of the calling thread's
            // life.
            canTakeOverRunningApp = true;
        }

        // True when the current process holds an Administrator token
        // (for example because the installer was elevated via UAC).
        internal static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // If the token cannot be read, the process counts as not elevated, and Install
                // then tries a direct launch first.
                return false;
            }
        }

        internal static bool TryLaunchDirect(string executable, string workingDirectory)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = executable;
                info.WorkingDirectory = workingDirectory;
                // Any exception is logged and turned into false, which lets Install fall back to
                // starting the app through explorer.exe.
                info.UseShellExecute = true;
                Process.Start(info);
                return true;
            }
            catch (Exception error)
            {
                DiagnosticLog("launch direct failed: " + error.Message);
                return false;
            }
        }

        internal static bool CanWriteToDirectory(string directory)
        {
            string probe = null;
            try
            {
                if (!Directory.Exists(directory))
                {
                    // Walk up to the nearest existing ancestor and test that,
                    // since the install directory itself is usually created later.
                    string parent = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
                    // For "D:\Apps\New\Sub" where only D:\Apps exists, the recursion climbs until
                    // it reaches D:\Apps and probes that folder.
                    return string.IsNullOrEmpty(parent) || CanWriteToDirectory(parent);
                }
                // The random name and FileMode.CreateNew mean the probe can never overwrite an
                // existing file. Writing one byte and deleting it tests both create and delete
                // rights.
                probe = Path.Combine(directory, ".valnetra-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream probeStream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    probeStream.WriteByte(0);
                }
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static InstallResult Install(InstallOptions options, Action<int, string> report, Func<bool> cancelled)
        {
            if (options == null) { throw new ArgumentNullException("options"); }
            // A null callback is replaced by a no-op, so the code below can call report and
            // cancelled without checking.
            report = report ?? delegate(int percent, string step) { };
            cancelled = cancelled ?? delegate { return false; };

            // Spaces and quotes pasted around the path are removed before it is resolved. For
            // example, " \"D:\Apps\X\" " becomes D:\Apps\X.
            string target = Path.GetFullPath(options.Destination.Trim().Trim('"'));
            ValidateDestination(target);
            // A trailing separator is dropped, so the parent, the folder name and the staging and
            // backup siblings below are those of the folder itself.
            target = target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Only when the take-over flag is set are running copies closed. Otherwise any running
            // copy aborts the install before anything is written.
            if (IsInstallationRunning(target))
            {
                if (CanTakeOverRunningApp)
                {
                    // The app was already asked to quit; whatever is still
                    // running is closed here so the file replacement below
                    // cannot be blocked by a locked executable.
                    TerminateProcessesUnderTarget(target, null);
                }
                if (IsInstallationRunning(target))
                {
                    throw new InvalidOperationException("极物正在运行。请先关闭软件，再继续安装。");
                }
            }
            // The space check runs on the target's drive. The staging and backup folders sit in
            // the same parent folder, so they use the same drive.
            if (GetAvailableBytes(target) < MinimumFreeBytes)
            {
                throw new InvalidOperationException("所选磁盘可用空间不足，请至少保留 360 MB。");
            }

            string parentDirectory = Path.GetDirectoryName(target);
            if (string.IsNullOrEmpty(parentDirectory))
            {
                throw new InvalidOperationException("安装位置无效。");
            }
            Directory.CreateDirectory(parentDirectory);

            // One token names the staging folder, the backup folder and the temp zip, so runs
            // cannot collide. The staging and backup folders are hidden-style siblings such as
            // ".X.install-<32 hex>". Keeping them in the same parent lets Directory.Move rename
            // them on the same volume.
            string token = Guid.NewGuid().ToString("N");
            string staging = Path.Combine(parentDirectory, "." + Path.GetFileName(target) + ".install-" + token);
            string backup = Path.Combine(parentDirectory, "." + Path.GetFileName(target) + ".backup-" + token);
            string zip = Path.Combine(Path.GetTempPath(), "valnetra-payload-" + token + ".zip");
            // This flag records whether staging has replaced the target. The catch block restores
            // the backup only while it is still false.
            bool moved = false;
            try
            {
                report(2, "正在准备安装文件");
                ExtractEmbeddedResource(PayloadResource, zip);
                // Cancellation is checked between steps and for every copied buffer. The
                // OperationCanceledException goes through the same rollback and cleanup as any
                // other failure.
                if (cancelled()) { throw new OperationCanceledException(); }

                Directory.CreateDirectory(staging);
                using (FileStream source = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read, false))
                {
                    // This first pass sums the uncompressed sizes of file entries; an empty Name
                    // marks a directory entry. Math.Max keeps the divisor at least 1 when the
                    // archive holds only directories.
                    long total = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            total += entry.Length;
                        }
                    }
                    total = Math.Max(1, total);
                    long processed = 0;
                    report(8, "正在解压应用文件");
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (cancelled()) { throw new OperationCanceledException(); }
                        string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        // Each entry is resolved under staging and must keep the staging prefix.
                        // An entry such as "../evil.dll" resolves outside and aborts the install.
                        // The prefix ends with a separator, so a sibling like "<staging>x\a" does
                        // not pass the check.
                        string destinationPath = Path.GetFullPath(Path.Combine(staging, relative));
                        string stagingPrefix = staging.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        if (!destinationPath.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("安装包包含无效路径。");
                        }
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            CopyWithProgress(input, output, entry.Length,
                                delegate(long copied)
                                {
                                    processed += copied;
                                    // Extraction progress is mapped onto 8 to 80 percent. For
                                    // example, with total 200 MB and processed 100 MB, the result
                                    // is 8 + 36 = 44. Math.Min caps the value at 80 if the actual
                                    // data is larger than the recorded entry lengths.
                                    int percent = 8 + (int)Math.Min(72d, processed * 72d / total);
                                    report(percent, "正在解压应用文件");
                                }, cancelled);
                        }
                    }
                }

                // The largest top-level exe is taken as the app. FindMainExecutable returns ""
                // when there is none, and File.Exists("") is false, so that case throws here.
                string mainExecutable = FindMainExecutable(staging);
                report(82, "正在验证应用文件");
                if (!File.Exists(mainExecutable))
                {
                    throw new InvalidDataException("安装包中缺少应用程序。");
                }

                // Only an empty folder, or one holding the marker, may be replaced. A populated
                // folder without the marker is refused, so unrelated data is never moved aside. A
                // previous install is renamed to the backup; an empty folder is removed
                // non-recursively.
                if (Directory.Exists(target))
                {
                    bool hasEntries = Directory.EnumerateFileSystemEntries(target).Any();
                    bool hasMarker = File.Exists(Path.Combine(target, MarkerName));
                    if (hasEntries && !hasMarker)
                    {
                        throw new InvalidOperationException("目标文件夹不是空的。请选择新的文件夹，或选择已有的极物安装目录。");
                    }
                    if (hasEntries)
                    {
                        MoveDirectoryWithRetry(target, backup, report);
                    }
                    else
                    {
                        Directory.Delete(target, false);
                    }
                }

                // From this point the new files are in the target. The temp zip and, if present,
                // the backup are removed later.
                MoveDirectoryWithRetry(staging, target, report);
                moved = true;

                report(88, "正在完成文件安装");
                string uninstaller = Path.Combine(target, "Uninstall.exe");
                // The uninstaller and marker are written after the swap, so they end up in the
                // final folder. FileMode.Create overwrites any Uninstall.exe that came from the
                // payload.
                ExtractEmbeddedResource(UninstallerResource, uninstaller);
                File.WriteAllText(Path.Combine(target, MarkerName),
                    AppVersion.Marker,
                    new UTF8Encoding(true));
                // This points at the same file name that was found in staging, now under the
                // target.
                string appExecutable = Path.Combine(target, Path.GetFileName(mainExecutable));

                if (options.CreateDesktopShortcut)
                {
                    string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "mirovia VALNETRA Studio.lnk");
                    CreateShortcut(shortcut, appExecutable, target);
                }
                if (options.CreateStartMenuShortcut)
                {
                    string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "mirovia VALNETRA Studio.lnk");
                    CreateShortcut(shortcut, appExecutable, target);
                }
                // The manifest is written after the uninstaller and marker so it lists them.
                // Shortcuts lie outside the target and are not listed.
                WriteManifest(target);
                RegisterUninstaller(target, appExecutable, uninstaller);

                report(96, "正在创建快捷方式");
                // The previous install is deleted only after every step above has succeeded. A
                // failed delete is ignored, which leaves the hidden backup folder on disk.
                if (Directory.Exists(backup))
                {
                    try { Directory.Delete(backup, true); } catch { }
                }
                report(100, "安装完成");

                // If the installer itself is elevated (e.g. launched via UAC),
                // the app is started through explorer.exe so it does not
                // inherit the elevated token.
                if (options.LaunchAfterInstall)
                {
                    bool installerElevated = IsElevated();
                    if (installerElevated)
                    {
                        DiagnosticLog("running elevated, launching via explorer to keep app unelevated");
                    }
                    // Short-circuiting means an elevated installer never tries a direct launch.
                    // explorer.exe is used both when elevated and when the direct launch failed.
                    // Launch errors are only logged, and the install still returns success.
                    bool launched = !installerElevated && TryLaunchDirect(appExecutable, target);
                    if (!launched)
                    {
                        try
                        {
                            ProcessStartInfo info = new ProcessStartInfo();
                            info.FileName = "explorer.exe";
                            info.Arguments = "\"" + appExecutable + "\"";
                            info.UseShellExecute = true;
                            Process.Start(info);
                            DiagnosticLog("launch via explorer ok");
                        }
                        catch (Exception error)
                        {
                            DiagnosticLog("launch fallback failed: " + error.Message);
                        }
                    }
                }

                return new InstallResult
                {
                    ExecutablePath = appExecutable,
                    UninstallerPath = uninstaller,
                    InstallDirectory = target
                };
            }
            catch
            {
                // If the failure happened before staging replaced the target, the old install is
                // still at the backup path and the target is absent, so the backup is renamed
                // back.
                if (!moved && Directory.Exists(backup) && !Directory.Exists(target))
                {
                    try { Directory.Move(backup, target); } catch { }
                }
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                // Cleanup runs on every path. The staging folder is already gone after a
                // successful move, and delete errors are swallowed.
                SafeDeleteDirectory(staging);
                if (File.Exists(zip))
                {
                    try { File.Delete(zip); } catch { }
                }
            }
        }

        private static void ValidateDestination(string target)
        {
            // For "C:\" both normalized and root become "C:", so an install straight onto a drive
            // root is rejected. For "C:\Apps" the root is "C:" and the path passes this check.
            string normalized = target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(normalized) || string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("不能直接安装到磁盘根目录。");
            }
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar);
            // Where there is no Windows folder (Mono answers ""), no path lies in it.
            if (windows.Length > 0 && (string.Equals(normalized, windows, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("不能安装到 Windows 系统目录。");
            }
        }

        // Processes whose image lies under the install target, or -- when
        // their module path cannot be read -- whose name matches an executable
        // in the target's top level.
        internal static List<Process> ProcessesUnderTarget(string target)
        {
            List<Process> found = new List<Process>();
            // The trailing separator stops a target like D:\Apps\X from matching processes under
            // D:\Apps\X2.
            string prefix = target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string[] names = new string[0];
            try
            {
                if (Directory.Exists(target))
                {
                    // These top-level exe names are used only when reading a process's module path
                    // throws. A listing failure leaves the array empty, so that fallback then
                    // matches nothing.
                    string[] exes = Directory.GetFiles(target, "*.exe", SearchOption.TopDirectoryOnly);
                    names = new string[exes.Length];
                    for (int index = 0; index < exes.Length; index++)
                    {
                        names[index] = Path.GetFileNameWithoutExtension(exes[index]);
                    }
                }
            }
            catch { }
            foreach (Process process in Process.GetProcesses())
            {
                bool match = false;
                try
                {
                    string fileName = process.MainModule == null ? null : process.MainModule.FileName;
                    // Under Mono a managed app's main module is the runtime itself; the app is the
                    // first .exe on its command line.
                    if (Type.GetType("Mono.Runtime") != null)
                    {
                        // /proc/<pid>/cmdline holds NUL-separated arguments. The first one ending
                        // in .exe is used; if there is none, the MainModule name is kept.
                        fileName = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0')
                            .FirstOrDefault(word => word.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? fileName;
                    }
                    if (!string.IsNullOrEmpty(fileName) && fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        match = true;
                    }
                }
                catch
                {
                    try
                    {
                        for (int index = 0; index < names.Length && !match; index++)
                        {
                            if (string.Equals(process.ProcessName, names[index], StringComparison.OrdinalIgnoreCase))
                            {
                                match = true;
                            }
                        }
                    }
                    catch { }
                }
                // Matched Process objects are returned undisposed, and callers own and dispose
                // them. Unmatched ones are disposed here.
                if (match)
                {
                    found.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }
            return found;
        }

        internal static bool IsInstallationRunning(string target)
        {
            // Only the count matters here, so every returned Process is disposed straight away.
            List<Process> running = ProcessesUnderTarget(target);
            bool any = running.Count > 0;
            for (int index = 0; index < running.Count; index++)
            {
                running[index].Dispose();
            }
            return any;
        }

        internal static int TerminateProcessesUnderTarget(string target, Action<string> log)
        {
            // The DiagnosticLog delegate in effect at call time is used when log is null.
            log = log ?? DiagnosticLog;
            List<Process> running = ProcessesUnderTarget(target);
            if (running.Count == 0)
            {
                return 0;
            }
            for (int index = 0; index < running.Count; index++)
            {
                try
                {
                    log("closing pid=" + running[index].Id + " name=" + running[index].ProcessName);
                    // First each process is asked to close through its main window. Then the loop
                    // below waits up to 16 × 250 ms = 4 s for all of them to exit. A HasExited
                    // call that throws counts as exited.
                    running[index].CloseMainWindow();
                }
                catch { }
            }
            for (int wait = 0; wait < 16; wait++)
            {
                Thread.Sleep(250);
                bool any = false;
                for (int index = 0; index < running.Count; index++)
                {
                    try
                    {
                        if (!running[index].HasExited) { any = true; break; }
                    }
                    catch { }
                }
                if (!any) { break; }
            }
            // Processes still running after the wait are killed. The return value counts the Kill
            // calls that did not throw.
            int killed = 0;
            for (int index = 0; index < running.Count; index++)
            {
                try
                {
                    if (!running[index].HasExited)
                    {
                        log("killing pid=" + running[index].Id + " name=" + running[index].ProcessName);
                        running[index].Kill();
                        killed++;
                    }
                }
                catch { }
            }
            for (int index = 0; index < running.Count; index++)
            {
                try { running[index].Dispose(); }
                catch { }
            }
            // Finally the method polls fresh scans up to 20 × 250 ms = 5 s until nothing under the
            // target runs. It returns whether or not that happens.
            for (int wait = 0; wait < 20; wait++)
            {
                Thread.Sleep(250);
                if (!IsInstallationRunning(target)) { break; }
            }
            return killed;
        }

        internal static bool AnyProcessUnderTarget(string target)
        {
            // Gives the same answer as IsInstallationRunning, which it calls.
            return IsInstallationRunning(target);
        }

        private static void CopyWithProgress(Stream input, Stream output, long expected, Action<long> progress, Func<bool> cancelled)
        {
            // Uses a 256 KiB buffer. Cancellation is checked after each read and before the write.
            // progress receives the bytes of each chunk, and the caller adds them up.
            byte[] buffer = new byte[256 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (cancelled()) { throw new OperationCanceledException(); }
                output.Write(buffer, 0, read);
                progress(read);
            }
        }

        internal static string FindMainExecutable(string root)
        {
            // Files are sorted by size, largest first. For example, a 50 MB exe comes before a 2
            // MB helper.
            string[] candidates = Directory.GetFiles(root, "*.exe", SearchOption.TopDirectoryOnly);
            if (candidates.Length == 0)
            {
                return "";
            }
            Array.Sort(candidates, delegate(string left, string right)
            {
                long leftSize = new FileInfo(left).Length;
                long rightSize = new FileInfo(right).Length;
                return rightSize.CompareTo(leftSize);
            });
            return candidates[0];
        }

        private static void ExtractEmbeddedResource(string name, string destination)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource exactly. A null stream means the resource
            // is missing, which fails the install before any file is written.
            using (Stream source = assembly.GetManifestResourceStream(name))
            {
                if (source == null)
                {
                    throw new InvalidDataException("安装包缺少必要资源：" + name);
                }
                string parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(output, 256 * 1024);
                }
            }
        }

        private static void MoveDirectoryWithRetry(string from, string to, Action<int, string> report)
        {
            const int Attempts = 14;
            // There are up to 14 attempts. Only IOException and UnauthorizedAccessException are
            // retried; other errors, and any error on the last attempt, are rethrown. The wait
            // after attempt n is 500 + 200n ms, from 700 ms up to 3100 ms, about 24.7 s in total.
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                try
                {
                    Directory.Move(from, to);
                    return;
                }
                catch (Exception error)
                {
                    if (attempt == Attempts || !IsTransientLockError(error))
                    {
                        throw;
                    }
                }
                // With take-over allowed, processes under the source folder are closed after
                // failed attempts 2 and 6. When the previous install is being moved to the backup,
                // that source is the old install folder.
                if (CanTakeOverRunningApp && (attempt == 2 || attempt == 6))
                {
                    report(85, "正在关闭旧版本进程");
                    TerminateProcessesUnderTarget(from, null);
                }
                if (attempt == 3)
                {
                    // This status is reported once, after the third failed attempt.
                    report(85, "文件被其他程序占用，正在重试…");
                }
                Thread.Sleep(500 + attempt * 200);
            }
        }

        private static bool IsTransientLockError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException;
        }

        private static void CreateShortcut(string shortcutPath, string executable, string workingDirectory)
        {
            // Shortcuts are made through the Windows Script Host shell object, bound late with no
            // interop assembly. Builds off Windows carry a stand-in for it, WScriptShell.
            Type shellType = Type.GetType("Valnetra.Installer.WScriptShell") ?? Type.GetTypeFromProgID("WScript.Shell");
            // If neither type can be resolved, shortcuts cannot be made and the install fails.
            if (shellType == null)
            {
                throw new InvalidOperationException("系统无法创建快捷方式。");
            }
            const int Attempts = 8;
            // There are up to 8 attempts, with waits of 700 to 1900 ms between them, about 9.1 s
            // in total. Non-transient errors fail at once.
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                try
                {
                    CreateShortcutOnce(shortcutPath, executable, workingDirectory, shellType);
                    return;
                }
                catch (Exception error)
                {
                    if (attempt == Attempts || !IsTransientShortcutError(error))
                    {
                        throw;
                    }
                }
                Thread.Sleep(500 + attempt * 200);
            }
        }

        // I/O and access faults while saving a shortcut are retried briefly
        // instead of failing the whole install; errors wrapped by the COM
        // invocation are unwrapped first.
        private static bool IsTransientShortcutError(Exception error)
        {
            TargetInvocationException invocation = error as TargetInvocationException;
            if (invocation != null && invocation.InnerException != null)
            {
                // Nested TargetInvocationExceptions are unwrapped until the innermost cause is
                // reached, and that cause is what gets classified.
                return IsTransientShortcutError(invocation.InnerException);
            }
            return error is IOException || error is UnauthorizedAccessException;
        }

        private static void CreateShortcutOnce(string shortcutPath, string executable, string workingDirectory, Type shellType)
        {
            // Every call is late-bound through InvokeMember. CreateShortcut returns a link object
            // whose properties are set before Save writes the .lnk file. The ",0" suffix selects
            // the executable's first icon.
            object shell = Activator.CreateInstance(shellType);
            object link = null;
            try
            {
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { executable });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workingDirectory });
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { executable + ",0" });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "mirovia VALNETRA Studio" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, new object[0]);
            }
            finally
            {
                // COM references are released even when Save throws. The IsComObject checks make
                // release a no-op for a plain managed shell type.
                if (link != null && Marshal.IsComObject(link))
                {
                    Marshal.FinalReleaseComObject(link);
                }
                if (shell != null && Marshal.IsComObject(shell))
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }

        private static void WriteManifest(string target)
        {
            StringBuilder builder = new StringBuilder();
            // Entries are stored relative to the target. For target D:\Apps\X, the file
            // D:\Apps\X\bin\a.dll is written as bin\a.dll.
            string root = target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(file);
                if (!string.Equals(name, ManifestName, StringComparison.OrdinalIgnoreCase))
                {
                    builder.AppendLine(file.Substring(root.Length));
                }
            }
            // The manifest file is left out of the enumeration and appended at the end, so it is
            // listed exactly once.
            builder.AppendLine(ManifestName);
            File.WriteAllText(Path.Combine(target, ManifestName), builder.ToString(), new UTF8Encoding(true));
        }

        private static void RegisterUninstaller(string directory, string executable, string uninstaller)
        {
            // The entry goes under HKCU, so it needs no administrator rights. CreateSubKey opens
            // an existing key, so a reinstall overwrites the same values.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALNETRAStudio"))
            {
                key.SetValue("DisplayName", "mirovia VALNETRA Studio");
                key.SetValue("DisplayVersion", AppVersion.Display);
                key.SetValue("Publisher", "VALNETRA");
                key.SetValue("InstallLocation", directory);
                key.SetValue("DisplayIcon", executable + ",0");
                key.SetValue("UninstallString", "\"" + uninstaller + "\"");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --silent");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is given in kilobytes: 300 × 1024 = 307,200 KB, which is 300 MB.
                key.SetValue("EstimatedSize", 300 * 1024, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The default does nothing. Assign a delegate to capture messages from launching and
        /// process shutdown.
        /// </summary>
        internal static Action<string> DiagnosticLog = delegate(string message) { };

        internal static void SafeDeleteDirectory(string path)
        {
            // A null, empty or missing path is ignored. Delete errors are swallowed, so a partly
            // deleted folder can remain.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }
            try
            {
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }
    }
}
