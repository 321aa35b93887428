/*
 * Exercises the uninstaller two ways: its window is created in-process by reflection from the type
 * box.UninstallerType returns, and the Uninstall.exe that setup wrote is run as a process through
 * box.Run with --silent or --snapshot. Installs come either from InstallerEngine.Install or from a
 * silent setup run. Tests check that the install folder, both shortcut files and the uninstall key
 * go away, that a folder holding no install is refused with nothing deleted, and that snapshot
 * images show the expected colours.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Valnetra.Installer.WindowDriver;

namespace Valnetra.Installer
{
    /// <summary>
    /// The uninstaller: the Uninstall.exe that setup wrote into an install folder.
    /// </summary>
    public class UninstallerTests
    {
        private static Form OpenWindow(Sandbox box)
        {
            // Passing true lets CreateInstance use a non-public parameterless constructor.
            var window = (Form)Activator.CreateInstance(box.UninstallerType("UninstallerWindow"), true);
            window.Show();
            Application.DoEvents();
            return window;
        }

        [Fact]
        public void WindowRemovesTheInstallAndClosingRemovesTheFolder()
        {
            using (var box = new Sandbox())
            {
                Run(delegate
                {
                    box.Enter();
                    // Installs through the engine with both shortcuts and no setup window; null is
                    // passed for the last two arguments.
                    InstallerEngine.Install(new InstallOptions { Destination = box.Target, CreateDesktopShortcut = true, CreateStartMenuShortcut = true }, null, null);
                    Form window = OpenWindow(box);
                    // Uninstall.exe takes its folder from its own path, which in this process is
                    // the test runner's; here it is pointed at the install, as it is when run
                    // from there.
                    window.GetType().GetField("installDirectory", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, box.Target);
                    Click(window, "卸载极物");
                    PumpUntil(() => Find<Label>(window, "已移除").Visible);
                    // The completion label shows while the folder still exists; the folder goes
                    // only once the window closes.
                    Assert.True(Directory.Exists(box.Target));
                    window.Close();
                });
                Assert.Empty(WindowDriver.Dialogs);
                Assert.False(Directory.Exists(box.Target));
                Assert.False(File.Exists(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk")));
                Assert.False(File.Exists(Path.Combine(box.Root, "mirovia VALNETRA Studio.lnk")));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALNETRAStudio"));
            }
        }

        [Fact]
        public void WindowStartedWhereNoInstallIsShowsTheErrorAndDeletesNothing()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(0, box.Run(Sandbox.Setup, "--silent " + Sandbox.Quote(box.Target)));
                // Here installDirectory is left alone, so the window works on the test runner's
                // folder; its listing is taken first to prove nothing there is deleted.
                string runner = Path.GetDirectoryName(Application.ExecutablePath);
                string[] before = Directory.GetFileSystemEntries(runner);
                Run(delegate
                {
                    Form window = OpenWindow(box);
                    Click(window, "卸载极物");
                    // One dialog appears and the remove button is shown again.
                    PumpUntil(() => WindowDriver.Dialogs.Count == 1 && Find<Button>(window, "卸载极物").Visible);
                    window.Close();
                    Assert.True(window.IsDisposed);
                });
                // This dialog's title differs from the one in setup's dialogs.
                Assert.Equal("mirovia|需要处理|此文件夹中没有极物的安装，未删除任何文件。", WindowDriver.Dialogs[0]);
                Assert.Equal(before, Directory.GetFileSystemEntries(runner));
                Assert.True(File.Exists(Path.Combine(box.Target, "ValnetraStudio.exe")));
            }
        }

        [Fact]
        public void SilentUninstallRemovesEverythingAndRefusesAFolderWithoutInstall()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(0, box.Run(Sandbox.Setup, "--silent " + Sandbox.Quote(box.Target)));
                string elsewhere = Path.Combine(box.Root, "elsewhere", "Uninstall.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(elsewhere));
                File.Copy(Path.Combine(box.Target, "Uninstall.exe"), elsewhere);
                // A copy run from a folder holding no install exits with 1 and leaves even its own
                // file in place.
                Assert.Equal(1, box.Run(elsewhere, "--silent"));
                Assert.True(File.Exists(elsewhere));

                // The real uninstaller exits with 0 and removes the whole install folder, itself
                // included.
                Assert.Equal(0, box.Run(Path.Combine(box.Target, "Uninstall.exe"), "--silent"));
                Assert.False(Directory.Exists(box.Target));
                Assert.False(File.Exists(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk")));
                Assert.False(File.Exists(Path.Combine(box.Root, "mirovia VALNETRA Studio.lnk")));
                // The uninstall key is checked as a folder under box.Home.
                Assert.False(Directory.Exists(Path.Combine(box.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/valnetrastudio")));
            }
        }

        [Fact]
        public void SnapshotsDrawTheConfirmAndCompletePages()
        {
            using (var box = new Sandbox())
            {
                Assert.Equal(0, box.Run(Sandbox.Setup, "--silent " + Sandbox.Quote(box.Target) + " --no-shortcuts"));
                // The remove button on the confirm page, the check badge on the complete page.
                var states = new[] { Tuple.Create("", 100, 408, Theme.Danger), Tuple.Create("--complete", 84, 212, Theme.Accent) };
                foreach (var state in states)
                {
                    string png = Path.Combine(box.Root, "state" + state.Item1 + ".png");
                    // With the empty suffix the command ends in a trailing space.
                    Assert.Equal(0, box.Run(Path.Combine(box.Target, "Uninstall.exe"), "--snapshot " + Sandbox.Quote(png) + " " + state.Item1));
                    using (var picture = new Bitmap(png))
                    {
                        Assert.Equal(state.Item4.ToArgb(), picture.GetPixel(state.Item2, state.Item3).ToArgb());
                        // The pixel at (20, 470) must be the window background in both states.
                        Assert.Equal(Theme.Window.ToArgb(), picture.GetPixel(20, 470).ToArgb());
                    }
                }
                // Taking snapshots leaves the install in place.
                Assert.True(File.Exists(Path.Combine(box.Target, "ValnetraStudio.exe")));
            }
        }
    }
}
