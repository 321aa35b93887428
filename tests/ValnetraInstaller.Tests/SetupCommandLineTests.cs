using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Valnetra.Installer
{
    /// <summary>
    /// Setup's command line: the built setup, with its embedded app and uninstaller, started
    /// under Mono.
    /// </summary>
    public class SetupCommandLineTests
    {
        private static string Silent(Sandbox box, string flags)
        {
            return "--silent " + Sandbox.Quote(box.Target) + " " + flags;
        }

        [Fact]
        public void SilentInstallThenUpdateReplacesTheEarlierInstall()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(0, box.Run(Sandbox.Setup, Silent(box, "")));
                Assert.True(File.Exists(Path.Combine(box.Target, "ValnetraStudio.exe")));
                Assert.True(File.Exists(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk")));
                File.Delete(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk"));
                File.WriteAllText(Path.Combine(box.Target, "earlier.txt"), "old");

                Assert.Equal(0, box.Run(Sandbox.Setup, Silent(box, "--no-shortcuts")));
                Assert.False(File.Exists(Path.Combine(box.Target, "earlier.txt")));
                Assert.True(File.Exists(Path.Combine(box.Target, ".valnetra-install")));
                Assert.False(File.Exists(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk")));
                Assert.Equal(new[] { box.Target }, Directory.GetDirectories(Path.GetDirectoryName(box.Target)));
                Assert.Equal(2, File.ReadAllLines(box.Log).Count(line => line.EndsWith("silent install ok")));

                // The same folder with a trailing separator is updated in place too.
                Assert.Equal(0, box.Run(Sandbox.Setup, "--silent " + Sandbox.Quote(box.Target + "/") + " --no-shortcuts"));
                Assert.Equal(new[] { box.Target }, Directory.GetDirectories(Path.GetDirectoryName(box.Target)));
            }
        }

        [Fact]
        public void FailedUpdateKeepsTheEarlierInstallAndStartsItAgain()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(0, box.Run(Sandbox.Setup, Silent(box, "--no-shortcuts")));
                File.WriteAllText(Path.Combine(box.Target, "earlier.txt"), "old");
                box.OpenTo("nobody");

                // nobody may not write beside the install, so the update fails.
                Assert.Equal(1, box.Run(Sandbox.Setup, Silent(box, "--no-shortcuts --launch --elevated"), "nobody"));
                string log = File.ReadAllText(box.Log);
                Assert.Contains("silent install FAILED", log);
                Assert.Contains("relaunched old app " + Path.Combine(box.Target, "ValnetraStudio.exe"), log);
                Assert.True(File.Exists(Path.Combine(box.Target, "earlier.txt")));
            }
        }

        [Fact]
        public void WaitPidWaitsThenClosesTheRunningAppAndInstalls()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(0, box.Run(Sandbox.Setup, Silent(box, "--no-shortcuts")));
                File.WriteAllText(Path.Combine(box.Target, "earlier.txt"), "old");
                box.Start(Path.Combine(box.Target, "ValnetraStudio.exe"), "").Dispose();
                using (Process old = Process.Start("sleep", "2"))
                {
                    for (int wait = 0; wait < 100 && !InstallerEngine.IsInstallationRunning(box.Target); wait++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.True(InstallerEngine.IsInstallationRunning(box.Target));
                    Assert.Equal(0, box.Run(Sandbox.Setup, Silent(box, "--no-shortcuts --wait-pid " + old.Id)));
                    Assert.True(old.HasExited);
                }
                Assert.False(InstallerEngine.IsInstallationRunning(box.Target));
                Assert.False(File.Exists(Path.Combine(box.Target, "earlier.txt")));
                Assert.Contains("terminating processes under target", File.ReadAllText(box.Log));
            }
        }

        [Fact]
        public void UnwritableFolderRelaunchesElevatedAndThatCopyLogs()
        {
            using (var box = new Sandbox())
            {
                box.OpenTo("nobody");
                Assert.Equal(0, box.Run(Sandbox.Setup, Silent(box, ""), "nobody"));
                string[] log = new string[0];
                for (int wait = 0; wait < 300 && !log.Any(line => line.Contains("silent install FAILED")); wait++)
                {
                    Thread.Sleep(100);
                    log = File.ReadAllLines(box.Log);
                }
                Assert.Contains(log, line => line.EndsWith("requesting UAC"));
                Assert.Equal(2, log.Count(line => line.Contains("silent install start, destination=" + box.Target + ", elevated=False")));
                Assert.Contains(log, line => line.Contains("silent install FAILED: System.UnauthorizedAccessException"));
            }
        }

        [Fact]
        public void SnapshotsDrawTheWindowInEachState()
        {
            using (var box = new Sandbox())
            {
                // A pixel of each state's accent-coloured control: the install button, the
                // progress bar, the launch button.
                var states = new[] { Tuple.Create("", 100, 378), Tuple.Create("--progress", 100, 237), Tuple.Create("--complete", 100, 396) };
                foreach (var state in states)
                {
                    string png = Path.Combine(box.Root, "state" + state.Item1 + ".png");
                    Assert.Equal(0, box.Run(Sandbox.Setup, "--snapshot " + Sandbox.Quote(png) + " " + state.Item1));
                    using (var picture = new Bitmap(png))
                    {
                        Assert.Equal(new Size(760, 540), picture.Size);
                        Assert.Equal(Theme.Accent.ToArgb(), picture.GetPixel(state.Item2, state.Item3).ToArgb());
                        Assert.Equal(Theme.Window.ToArgb(), picture.GetPixel(20, 470).ToArgb());
                    }
                }
            }
        }
    }
}
