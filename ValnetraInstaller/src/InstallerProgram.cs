/*
 * Entry point that runs the installer in one of three modes: an unattended install driven by
 * command-line switches, a preview that renders one frame of the window to a PNG, or the normal
 * interactive window. The silent path resolves the destination and relaunches itself through UAC
 * with an added --elevated switch when the folder isn't writable. It can then wait for a running
 * copy to release the folder before handing an InstallOptions to InstallerEngine.Install.
 * LogSilent records each step to a temp-folder log and also serves as the engine's diagnostic
 * sink. Failures return exit code 1 and, with --launch, try to restart the existing installation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Valnetra.Installer
{
    internal static class InstallerProgram
    {
        /// <summary>
        /// Used by every silent step and by the engine's diagnostic output; a single file under the
        /// user's temp folder that is appended to across runs.
        /// </summary>
        private static readonly string SilentLogPath = Path.Combine(Path.GetTempPath(), "valnetra-silent-install.log");

        [STAThread]
        private static int Main(string[] args)
        {
            bool silent = HasArgument(args, "--silent");

            if (silent)
            {
                string destination = null;
                try
                {
                    InstallerEngine.AllowTakingOverRunningApp();
                    InstallerEngine.DiagnosticLog = LogSilent;
                    destination = ResolveSilentDestination(args);
                    LogSilent("silent install start, destination=" + destination + ", elevated=" + InstallerEngine.IsElevated());
                    // The --elevated switch stops the relaunched copy from relaunching again if
                    // the folder is still unwritable; otherwise UAC is requested only when the
                    // process is not elevated and cannot write the destination.
                    if (!HasArgument(args, "--elevated") && !InstallerEngine.IsElevated() && !InstallerEngine.CanWriteToDirectory(destination))
                    {
                        LogSilent("destination not writable without elevation, requesting UAC");
                        RelaunchElevated(args);
                        // The elevated copy performs the install, so this process exits 0 at once.
                        // If the UAC prompt is declined, Process.Start throws, and the catch below
                        // logs it and returns 1.
                        return 0;
                    }

                    // Gives 0 when the switch is absent or its value isn't a number, so the wait
                    // is skipped.
                    int waitPid = ReadIntArgument(args, "--wait-pid");
                    if (waitPid > 0)
                    {
                        WaitForInstallTargetFree(waitPid, destination, TimeSpan.FromSeconds(90));
                    }

                    // --no-shortcuts turns off the desktop and Start menu shortcuts together.
                    InstallOptions options = new InstallOptions
                    {
                        Destination = destination,
                        CreateDesktopShortcut = !HasArgument(args, "--no-shortcuts"),
                        LaunchAfterInstall = HasArgument(args, "--launch"),
                        CreateStartMenuShortcut = !HasArgument(args, "--no-shortcuts")
                    };
                    // With no window to update, the first callback discards progress and the
                    // second always answers false.
                    InstallerEngine.Install(options, delegate { }, delegate { return false; });
                    LogSilent("silent install ok");
                    return 0;
                }
                catch (Exception ex)
                {
                    LogSilent("silent install FAILED: " + ex);
                    // destination stays null if the failure came before it was resolved;
                    // Directory.Exists(null) returns false, so no relaunch is tried.
                    if (HasArgument(args, "--launch") && Directory.Exists(destination))
                    {
                        // 误杀/占用导致失败时，至少回退拉起旧安装（旧版可能已被重启关闭）
                        try
                        {
                            string oldMain = InstallerEngine.FindMainExecutable(destination);
                            if (!string.IsNullOrEmpty(oldMain))
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = oldMain,
                                    WorkingDirectory = Path.GetDirectoryName(oldMain),
                                    UseShellExecute = true
                                });
                                LogSilent("silent install fallback: relaunched old app " + oldMain);
                            }
                        }
                        catch (Exception launchEx)
                        {
                            LogSilent("silent install fallback relaunch failed: " + launchEx);
                        }
                    }
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 预览模式：--snapshot <png> 渲染一帧到图片后退出，用于本地
            // 把设计稿与最终运行界面并排对比。可配合 --progress / --complete
            // 查看非首屏状态。
            int snapshotIndex = Array.IndexOf(args, "--snapshot");
            // A --snapshot with no following path falls through to the normal interactive window.
            if (snapshotIndex >= 0 && args.Length > snapshotIndex + 1)
            {
                using (InstallerWindow preview = new InstallerWindow())
                {
                    // When both switches are given, --progress takes precedence.
                    if (HasArgument(args, "--progress"))
                    {
                        preview.ShowPreviewState("progress");
                    }
                    else if (HasArgument(args, "--complete"))
                    {
                        preview.ShowPreviewState("complete");
                    }
                    preview.Show();
                    // Pumps pending messages so the window is laid out and painted before it is
                    // captured.
                    Application.DoEvents();
                    using (Bitmap bitmap = new Bitmap(preview.Width, preview.Height))
                    {
                        preview.DrawToBitmap(bitmap, new Rectangle(0, 0, preview.Width, preview.Height));
                        bitmap.Save(args[snapshotIndex + 1], ImageFormat.Png);
                    }
                    preview.Close();
                }
                return 0;
            }

            Application.Run(new InstallerWindow());
            return 0;
        }

        private static void RelaunchElevated(string[] args)
        {
            var modified = new System.Collections.Generic.List<string>(args);
            modified.Add("--elevated");
            // Each argument is re-quoted so that paths with spaces survive being joined into one
            // command line; [--silent, C:\Program Files\V] becomes --silent "C:\Program Files\V"
            // --elevated.
            string joined = string.Join(" ", modified.Select(QuoteArgument));

            // The runas verb, which needs UseShellExecute, is what makes Windows show the UAC
            // prompt for the new process.
            var info = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = joined,
                UseShellExecute = true,
                Verb = "runas"
            };
            Process.Start(info);
        }

        /// <summary>
        /// Quotes by the Windows command-line parsing rules: backslashes only matter before a
        /// quote, where they are doubled and the quote itself gets one more escaping backslash;
        /// elsewhere they are copied as they are.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null or empty becomes a pair of quotes so the argument keeps its position instead of
            // vanishing.
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            // Values with no space or quote need no quoting and pass through unchanged.
            if (!value.Contains(" ") && !value.Contains("\""))
            {
                return value;
            }
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }
                builder.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote isn't read as escaped, e.g.
            // C:\My Dir\ becomes "C:\My Dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Exact whole-argument match ignoring case, so --SILENT counts but --silentx does not.
        /// </summary>
        private static bool HasArgument(string[] args, string target)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The path is the argument right after the first --silent unless it is another switch:
        /// --silent D:\Apps --launch gives D:\Apps, while --silent --launch falls back to the
        /// engine's default destination.
        /// </summary>
        private static string ResolveSilentDestination(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--silent", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        return args[i + 1];
                    }
                    break;
                }
            }
            return InstallerEngine.DefaultDestination();
        }

        private static int ReadIntArgument(string[] args, string name)
        {
            // Stops one short of the end because a name needs a value after it; a name followed by
            // a non-number is skipped and the search continues.
            for (int i = 0; i < args.Length - 1; i++)
            {
                int value;
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(args[i + 1], out value))
                {
                    return value;
                }
            }
            return 0;
        }

        private static void LogSilent(string message)
        {
            try
            {
                // Local-time stamp plus two spaces per line; any I/O error is swallowed below.
                File.AppendAllText(SilentLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch
            {
                // 日志失败不影响安装。
            }
        }

        // 静默路径第二保险：旧 APP 若没自动退出，继续终止占用目标的进程再装。
        // 优先等待旧 EXE 自行退出并释放文件；超时后再按 exe 路径精准终止。
        private static void WaitForInstallTargetFree(int processId, string target, TimeSpan timeout)
        {
            // First phase waits up to the full timeout for the given process to exit;
            // GetProcessById throws when no such process is running, and the catch treats that as
            // already exited.
            try
            {
                using (Process old = Process.GetProcessById(processId))
                {
                    old.WaitForExit((int)timeout.TotalMilliseconds);
                }
            }
            catch
            {
                // 原进程已结束
            }

            // The polling below gets its own deadline, counted from the end of the wait for the old
            // process, so an old process that never exits is still terminated.
            DateTime deadline = DateTime.UtcNow + timeout;
            // Termination begins only after 8 seconds of polling and then repeats at most every 4
            // seconds; with Main's 90-second timeout the worst case is 90 s of waiting plus 90 s
            // of polling.
            DateTime terminateAt = DateTime.UtcNow + TimeSpan.FromSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                if (!InstallerEngine.AnyProcessUnderTarget(target))
                {
                    return;
                }
                // Processes are killed only when the engine allows taking over the running app;
                // otherwise this loop just polls until the deadline.
                if (InstallerEngine.CanTakeOverRunningApp && DateTime.UtcNow >= terminateAt)
                {
                    LogSilent("target still in use, terminating processes under target");
                    InstallerEngine.TerminateProcessesUnderTarget(target, LogSilent);
                    terminateAt = DateTime.UtcNow + TimeSpan.FromSeconds(4);
                    if (!InstallerEngine.AnyProcessUnderTarget(target))
                    {
                        return;
                    }
                }
                // Polls every half second.
                Thread.Sleep(500);
            }
            // Returns without throwing, so the caller goes on to install even if the target is
            // still in use.
            LogSilent("wait for target free timed out");
        }
    }
}
