/*
 * Drives the real setup window inside the test process: each test builds it through Open inside a
 * Sandbox, sets its controls and clicks buttons by their visible text, then pumps messages with
 * PumpUntil until a page or the app appears. Work on the window runs inside Run, and afterwards
 * WindowDriver.Dialogs is checked; it holds every message box shown, as pipe-joined strings. Tests
 * then check, outside Run, the files, shortcuts and per-user uninstall registry key the install
 * left behind, and that the written uninstaller removes them again.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Valnetra.Installer.WindowDriver;

namespace Valnetra.Installer
{
    /// <summary>
    /// Setup's window: the real InstallerWindow in this process, clicked as a user clicks it.
    /// </summary>
    public class SetupWindowTests
    {
        /// <summary>
        /// Per-user uninstall entry that setup writes and the uninstaller deletes; tests open it
        /// under Registry.CurrentUser.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALNETRAStudio";

        /// <summary>
        /// Enters the sandbox before the window is constructed, so the window is built while the
        /// sandbox is in effect. A null destination keeps the window's default location; any other
        /// string, even blank, replaces it.
        /// </summary>
        private static InstallerWindow Open(Sandbox box, string destination)
        {
            box.Enter();
            var window = new InstallerWindow();
            window.Show();
            // Runs pending messages so the shown window's handlers finish before the test reads or
            // changes its controls.
            Application.DoEvents();
            if (destination != null)
            {
                Find<TextBox>(window, "安装位置").Text = destination;
            }
            return window;
        }

        /// <summary>
        /// Button visibility marks the current page: the start button means the config page, the
        /// launch button the completion page.
        /// </summary>
        private static bool Showing(InstallerWindow window, string button)
        {
            return Find<Button>(window, button).Visible;
        }

        [Fact]
        public void InstallsWithBothTilesAndRegistersTheUninstaller()
        {
            using (var box = new Sandbox())
            {
                Run(delegate
                {
                    // Passing null leaves the default location, so the first checks see the window
                    // as a user first would.
                    var window = Open(box, null);
                    Assert.Equal(InstallerEngine.DefaultDestination(), Find<TextBox>(window, "安装位置").Text);
                    // Free space is written as two spaces, a number and a unit, e.g. "可用  12.5
                    // GB".
                    Assert.Matches(@"^可用  [\d.]+ [GM]B$", All(window).OfType<Label>().Single(label => label.Text.StartsWith("可用")).Text);
                    Assert.True(Find<CheckBox>(window, "创建桌面快捷方式").Checked);
                    Assert.True(Find<CheckBox>(window, "安装完成后启动").Checked);

                    Find<TextBox>(window, "安装位置").Text = box.Target;
                    Click(window, "开始安装");
                    // The launch-after-install box stays checked here, so after the completion
                    // page shows, the installed app must also start.
                    PumpUntil(() => Showing(window, "启动极物"));
                    PumpUntil(() => InstallerEngine.IsInstallationRunning(box.Target));
                });
                // A successful install raises no message box at all.
                Assert.Empty(WindowDriver.Dialogs);
                foreach (string file in new[] { "ValnetraStudio.exe", "Uninstall.exe", ".valnetra-install", "install-manifest.txt" })
                {
                    Assert.True(File.Exists(Path.Combine(box.Target, file)), file);
                }
                Assert.True(File.Exists(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk")));
                // The shortcut copy under box.Root is read as plain text and must name the
                // installed exe as its TargetPath.
                Assert.Contains("TargetPath=" + Path.Combine(box.Target, "ValnetraStudio.exe"), File.ReadAllText(Path.Combine(box.Root, "mirovia VALNETRA Studio.lnk")));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    Assert.Equal(box.Target, key.GetValue("InstallLocation"));
                    // The quiet command quotes the uninstaller's path and adds --silent.
                    Assert.Equal(Sandbox.Quote(Path.Combine(box.Target, "Uninstall.exe")) + " --silent", key.GetValue("QuietUninstallString"));
                }

                // The uninstaller that setup wrote takes all of it away again.
                box.RemoveWithUninstaller();
                Assert.False(File.Exists(Path.Combine(box.Target, "ValnetraStudio.exe")));
                Assert.False(File.Exists(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk")));
                Assert.False(File.Exists(Path.Combine(box.Root, "mirovia VALNETRA Studio.lnk")));
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            }
        }

        [Fact]
        public void RefusedLocationsBringTheConfigPageBackWithTheError()
        {
            using (var box = new Sandbox())
            {
                // A non-empty folder holding a user file; setup must refuse it and leave the file
                // alone.
                string other = Path.Combine(box.Root, "other");
                Directory.CreateDirectory(other);
                File.WriteAllText(Path.Combine(other, "notes.txt"), "mine");
                Run(delegate
                {
                    // A whitespace-only location counts as none and gives the first dialog.
                    var window = Open(box, "  ");
                    Click(window, "开始安装");
                    foreach (string refused in new[] { "/", other })
                    {
                        // The expected count is taken before the click, so PumpUntil waits for
                        // exactly one new dialog per refused location.
                        int answered = WindowDriver.Dialogs.Count + 1;
                        Find<TextBox>(window, "安装位置").Text = refused;
                        Click(window, "开始安装");
                        PumpUntil(() => WindowDriver.Dialogs.Count == answered);
                        // After each refusal the config page is back, ready for another try.
                        Assert.True(Showing(window, "开始安装"));
                    }
                });
                // Dialogs arrive in refusal order: blank location, disk root, then the non-empty
                // folder.
                Assert.Equal("极物|需要处理|请选择安装位置。", WindowDriver.Dialogs[0]);
                Assert.Equal("极物|需要处理|不能直接安装到磁盘根目录。", WindowDriver.Dialogs[1]);
                Assert.Equal("极物|需要处理|目标文件夹不是空的。请选择新的文件夹，或选择已有的极物安装目录。", WindowDriver.Dialogs[2]);
                Assert.Equal(new[] { Path.Combine(other, "notes.txt") }, Directory.GetFileSystemEntries(other));
            }
        }

        [Fact]
        public void BrowseAppendsTheProductFolderAndFreeSpaceFollowsThePath()
        {
            using (var box = new Sandbox())
            {
                Run(delegate
                {
                    var window = Open(box, "");
                    Label available = All(window).OfType<Label>().Single(label => label.Text.StartsWith("可用"));
                    // With an empty location the label shows its fallback text instead of a size.
                    Assert.Equal("可用  无法读取", available.Text);
                    Find<TextBox>(window, "安装位置").Text = box.Root;
                    // No pumping happens between setting the text and reading the label, so the
                    // label must update as the text changes.
                    Assert.Matches(@"^可用  [\d.]+ [GM]B$", available.Text);

                    Click(window, "选择安装位置");
                    // Browsing yields the chosen folder with "VALNETRA Studio" appended; here the
                    // expected value is box.Root joined with that name.
                    Assert.Equal(Path.Combine(box.Root, "VALNETRA Studio"), Find<TextBox>(window, "安装位置").Text);
                });
            }
        }

        [Fact]
        public void CancellingByTheFooterOrByClosingKeepsTheEarlierInstall()
        {
            using (var box = new Sandbox())
            {
                // A silent setup without shortcuts first leaves an earlier install; exit code 0
                // means it succeeded.
                Assert.Equal(0, box.Run(Sandbox.Setup, "--silent " + Sandbox.Quote(box.Target) + " --no-shortcuts"));
                // A user file that cancelling must keep.
                File.WriteAllText(Path.Combine(box.Target, "earlier.txt"), "kept");
                Run(delegate
                {
                    var window = Open(box, box.Target);
                    Click(window, "开始安装");
                    Click(window, "取消安装");
                    // Cancelling from the footer raises one dialog and returns to the config page.
                    PumpUntil(() => WindowDriver.Dialogs.Count == 1 && Showing(window, "开始安装"));

                    Click(window, "开始安装");
                    // Closing the window mid-install does not dispose it; it cancels like the
                    // footer button, giving a second dialog.
                    window.Close();
                    Assert.False(window.IsDisposed);
                    PumpUntil(() => WindowDriver.Dialogs.Count == 2 && Showing(window, "开始安装"));
                });
                Assert.All(WindowDriver.Dialogs, text => Assert.Equal("极物|需要处理|安装已取消，应用文件没有变更。", text));
                Assert.True(File.Exists(Path.Combine(box.Target, "earlier.txt")));
                Assert.True(File.Exists(Path.Combine(box.Target, ".valnetra-install")));
                // The target is the only folder in its parent, so cancelling leaves no other
                // folders beside it.
                Assert.Equal(new[] { box.Target }, Directory.GetDirectories(Path.GetDirectoryName(box.Target)));
            }
        }

        [Fact]
        public void LaunchButtonStartsTheInstalledApp()
        {
            using (var box = new Sandbox())
            {
                Run(delegate
                {
                    var window = Open(box, box.Target);
                    // Both boxes are cleared, so no desktop shortcut is made and nothing starts
                    // until the launch button is clicked.
                    Find<CheckBox>(window, "创建桌面快捷方式").Checked = false;
                    Find<CheckBox>(window, "安装完成后启动").Checked = false;
                    Click(window, "开始安装");
                    PumpUntil(() => Showing(window, "启动极物"));
                    Assert.False(InstallerEngine.IsInstallationRunning(box.Target));
                    Click(window, "启动极物");
                    // Clicking launch disposes the window before the app is seen running.
                    Assert.True(window.IsDisposed);
                    PumpUntil(() => InstallerEngine.IsInstallationRunning(box.Target));
                });
                Assert.False(File.Exists(Path.Combine(box.Desktop, "mirovia VALNETRA Studio.lnk")));
                // Cleans the install out of the sandbox with its own uninstaller.
                box.RemoveWithUninstaller();
            }
        }
    }
}
