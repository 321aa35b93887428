/*
 * Runs a three-page installer window (options, progress, done) and one error dialog. The three
 * pages sit on top of each other in the same area. ShowPage keeps exactly one of them visible, and
 * the footer button and header close button change meaning with that page. StartInstall checks the
 * chosen folder and hands an InstallOptions to InstallerEngine.Install on a background thread.
 * Progress, success and failure come back to the UI thread through OnUi. The fields installThread
 * and cancelRequested are shared with the worker: installThread is non-null while an install runs,
 * and cancelRequested is polled by the engine to stop early.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Valnetra.Installer
{
    internal sealed class InstallerWindow : DarkWindow
    {
        private Panel configPage;
        private Panel progressPage;
        private Panel completePage;
        private TextBox pathInput;
        private Label availableLabel;
        private CheckTile desktopCheck;
        private CheckTile launchCheck;
        private UiButton primaryButton;
        private UiButton footerButton;
        private Label footerText;
        private Label progressPercent;
        private Label progressCardPercent;
        private Label progressStatus;
        private ProgressBarEx progressBar;
        private Label progressStageOne;
        private Label progressStageTwo;
        private Label progressStageThree;
        private Label shortcutValue;
        /// <summary>
        /// Non-null from StartInstall until the result reaches the UI thread. The header close
        /// handler, FooterAction and OnFormClosing all read it to decide whether closing is allowed
        /// or must become a cancel request.
        /// </summary>
        private System.Threading.Thread installThread;
        /// <summary>
        /// Volatile because the worker reads it through the predicate given to
        /// InstallerEngine.Install, while the UI thread writes it from FooterAction and
        /// OnFormClosing.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// Written by the worker thread when Install returns. LaunchInstalledApp reads it later on
        /// the UI thread; it stays null if no install has finished.
        /// </summary>
        private InstallResult completedInstall;

        internal InstallerWindow()
            : base(new Size(760, 540))
        {
            Text = "极物 VALNETRA Studio";
            // The header close button only closes when no install thread is set. During an
            // install, clicking it does nothing; it does not request a cancel.
            BuildHeader(true, delegate(object sender, EventArgs args)
            {
                if (installThread == null)
                    Close();
            });
            BuildFooter();

            // All three pages get the same bounds from NewPage. They are added together and told
            // apart only by Visible, which ShowPage sets.
            configPage = NewPage();
            progressPage = NewPage();
            completePage = NewPage();
            Controls.Add(configPage);
            Controls.Add(progressPage);
            Controls.Add(completePage);

            var heroName = Ui.Label("极物", 56, 28, 108, 44, 22f, Theme.Text, FontStyle.Bold);
            configPage.Controls.Add(heroName);
            var latin = Ui.Label("VALNETRA Studio", 166, 42, 170, 26, 11.2f, Theme.Muted, FontStyle.Regular);
            latin.Font = Ui.LatinFont(11.2f, FontStyle.Regular);
            configPage.Controls.Add(latin);
            configPage.Controls.Add(BuildChip(AppVersion.Chip, 584, 38, 92, 24));

            var card = new RoundedPanel { Location = new Point(56, 82), Size = new Size(648, 178), FillColor = Theme.Surface, BorderColor = Theme.FieldBorder };
            configPage.Controls.Add(card);
            var label = Ui.Label("安装位置", 18, 11, 180, 22, 8.8f, Theme.Text, FontStyle.Bold);
            card.Controls.Add(label);
            var scope = Ui.Label("仅为当前用户安装", 430, 11, 200, 22, 8.3f, Theme.Faint, FontStyle.Regular);
            scope.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(scope);
            var pathBox = new RoundedPanel { Location = new Point(18, 36), Size = new Size(612, 44), FillColor = Theme.Field, BorderColor = Theme.FieldBorder, Radius = 9 };
            card.Controls.Add(pathBox);
            var icon = new FolderGlyph();
            icon.Location = new Point(13, 15);
            pathBox.Controls.Add(icon);
            pathInput = new TextBox();
            // The default path is set before the TextChanged handler is attached, and
            // availableLabel does not exist yet. The first free-space reading therefore comes from
            // the explicit UpdateAvailableSpace call at the end of the constructor.
            pathInput.Text = InstallerEngine.DefaultDestination();
            pathInput.Location = new Point(40, 11);
            pathInput.Size = new Size(508, 24);
            pathInput.BorderStyle = BorderStyle.None;
            pathInput.BackColor = Theme.Field;
            pathInput.ForeColor = Theme.Text;
            pathInput.Font = Ui.Font(8.8f, FontStyle.Regular);
            pathInput.AccessibleName = "安装位置";
            // Each edit re-queries free space for the typed path, so partial or invalid paths
            // briefly show the unreadable text.
            pathInput.TextChanged += delegate { UpdateAvailableSpace(); };
            pathBox.Controls.Add(pathInput);
            var browse = new UiButton();
            browse.Text = "浏览";
            browse.Location = new Point(556, 7);
            browse.Size = new Size(46, 30);
            browse.FillColor = Theme.Field;
            browse.HoverColor = Theme.Header;
            browse.TextColor = Theme.Muted;
            browse.Font = Ui.Font(9.5f, FontStyle.Bold);
            browse.Radius = 6;
            browse.AccessibleName = "选择安装位置";
            browse.Click += delegate { ChooseDirectory(); };
            pathBox.Controls.Add(browse);
            var needed = Ui.Label("需要  300 MB", 18, 87, 130, 20, 8.2f, Theme.Faint, FontStyle.Regular);
            card.Controls.Add(needed);
            var separator = Ui.Label("•", 155, 87, 14, 20, 8.2f, Theme.Faint, FontStyle.Regular);
            separator.TextAlign = ContentAlignment.MiddleCenter;
            card.Controls.Add(separator);
            availableLabel = Ui.Label("可用  计算中", 174, 87, 180, 20, 8.2f, Theme.Faint, FontStyle.Regular);
            card.Controls.Add(availableLabel);
            desktopCheck = new CheckTile();
            desktopCheck.Text = "创建桌面快捷方式";
            desktopCheck.Location = new Point(18, 112);
            desktopCheck.Size = new Size(301, 38);
            desktopCheck.AccessibleName = "创建桌面快捷方式";
            desktopCheck.Checked = true;
            card.Controls.Add(desktopCheck);
            launchCheck = new CheckTile();
            launchCheck.Text = "安装完成后启动";
            launchCheck.Location = new Point(329, 112);
            launchCheck.Size = new Size(301, 38);
            launchCheck.AccessibleName = "安装完成后启动";
            launchCheck.Checked = true;
            card.Controls.Add(launchCheck);

            AddNotice(configPage, "项目文件与账号信息只保存在本机。安装过程不会上传你的设计内容。", 272);
            primaryButton = new UiButton();
            primaryButton.Text = "开始安装";
            primaryButton.Location = new Point(56, 304);
            primaryButton.Size = new Size(648, 44);
            primaryButton.FillColor = Theme.Accent;
            primaryButton.HoverColor = Color.FromArgb(140, 167, 181);
            primaryButton.TextColor = Theme.AccentText;
            primaryButton.Font = Ui.Font(9.5f, FontStyle.Regular);
            primaryButton.AccessibleName = "开始安装";
            // The click is the only entry point to an install; validation happens inside
            // StartInstall, not here.
            primaryButton.Click += delegate { StartInstall(); };
            configPage.Controls.Add(primaryButton);
            footerText = Ui.Label("适用于 Windows 10 / 11 · 64 位", 38, 0, 430, 56, 8.2f, Theme.Faint, FontStyle.Regular);
            FooterPanel.Controls.Add(footerText);
            var dot = Ui.Label("●", 24, 16, 12, 24, 6.5f, Theme.Accent, FontStyle.Regular);
            FooterPanel.Controls.Add(dot);
            footerButton = new UiButton();
            footerButton.Text = "取消";
            footerButton.Location = new Point(682, 12);
            footerButton.Size = new Size(58, 31);
            footerButton.FillColor = Theme.Footer;
            footerButton.HoverColor = Theme.Surface;
            footerButton.TextColor = Theme.Muted;
            footerButton.ButtonBorderColor = Theme.Border;
            footerButton.DrawBorder = true;
            footerButton.Font = Ui.Font(8.5f, FontStyle.Regular);
            footerButton.Radius = 7;
            footerButton.AccessibleName = "取消";
            // FooterAction decides at click time whether this button cancels or closes, based on
            // which page is visible.
            footerButton.Click += delegate { FooterAction(); };
            FooterPanel.Controls.Add(footerButton);

            BuildProgressPage();
            BuildCompletePage();
            // ShowConfig also resets installThread and cancelRequested, so the window starts in
            // the idle state that the close handlers expect.
            ShowConfig();
            UpdateAvailableSpace();
        }

        private Panel NewPage()
        {
            // Pages start at y 52 and are 432 high, ending at 484 in the 540-high window and
            // leaving the bottom 56 pixels for the footer.
            return new Panel { Location = new Point(0, 52), Size = new Size(760, 432), BackColor = Theme.Window };
        }

        /// <summary>
        /// Builds a small rounded label centred in a box of the given size, used for the version
        /// chip on the config and complete pages.
        /// </summary>
        private RoundedPanel BuildChip(string text, int x, int y, int width, int height)
        {
            var chip = new RoundedPanel { Location = new Point(x, y), Size = new Size(width, height), FillColor = Theme.Header, BorderColor = Theme.Border, Radius = 6 };
            var label = Ui.Label(text, 0, 0, width, height, 7.4f, Theme.Muted, FontStyle.Bold);
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Font = Ui.LatinFont(7.4f, FontStyle.Bold);
            chip.Controls.Add(label);
            return chip;
        }

        /// <summary>
        /// Places an accent dot at x 56 and the text at x 72 on the same row y, so callers pass
        /// only the vertical position.
        /// </summary>
        private void AddNotice(Control page, string text, int y)
        {
            var dot = Ui.Label("●", 56, y, 15, 20, 7.5f, Theme.Accent, FontStyle.Regular);
            page.Controls.Add(dot);
            var label = Ui.Label(text, 72, y, 630, 25, 8.1f, Theme.Faint, FontStyle.Regular);
            page.Controls.Add(label);
        }

        private void BuildProgressPage()
        {
            var eyebrow = Ui.Label("安装进度", 56, 30, 180, 19, 8.1f, Theme.Faint, FontStyle.Regular);
            progressPage.Controls.Add(eyebrow);
            var heading = Ui.Label("正在准备工作台", 56, 50, 460, 42, 20.5f, Theme.Text, FontStyle.Bold);
            progressPage.Controls.Add(heading);
            var subtitle = Ui.Label("正在写入画布与资源文件，请保持窗口打开。", 56, 93, 500, 22, 8.4f, Theme.Muted, FontStyle.Regular);
            progressPage.Controls.Add(subtitle);
            // The 68% values set here are only the initial text. SetProgress overwrites the bar,
            // both percentages and the status before the page is shown by StartInstall or
            // ShowPreviewState.
            progressPercent = Ui.Label("68%", 671, 103, 34, 24, 8.4f, Theme.Text, FontStyle.Bold);
            progressPercent.TextAlign = ContentAlignment.MiddleRight;
            progressPage.Controls.Add(progressPercent);
            var card = new RoundedPanel { Location = new Point(56, 132), Size = new Size(648, 172), FillColor = Theme.Surface, BorderColor = Theme.FieldBorder };
            progressPage.Controls.Add(card);
            var name = Ui.Label("极物 VALNETRA Studio", 18, 15, 300, 24, 9.1f, Theme.Text, FontStyle.Bold);
            card.Controls.Add(name);
            var version = Ui.Label(AppVersion.Display, 520, 15, 110, 24, 8.1f, Theme.Muted, FontStyle.Regular);
            version.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(version);
            progressBar = new ProgressBarEx();
            progressBar.Location = new Point(18, 49);
            progressBar.Size = new Size(612, 8);
            progressBar.Value = 68;
            progressBar.AccessibleName = "安装进度";
            card.Controls.Add(progressBar);
            progressStatus = Ui.Label("正在安装画布组件", 18, 64, 480, 22, 8.2f, Theme.Faint, FontStyle.Regular);
            card.Controls.Add(progressStatus);
            progressCardPercent = Ui.Label("68%", 535, 64, 95, 22, 8.2f, Theme.Faint, FontStyle.Regular);
            progressCardPercent.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(progressCardPercent);
            var stageLine = new Panel { Location = new Point(18, 96), Size = new Size(612, 1), BackColor = Theme.Border };
            card.Controls.Add(stageLine);
            progressStageOne = Ui.Label("●  准备文件", 18, 110, 190, 22, 8.2f, Theme.Text, FontStyle.Regular);
            card.Controls.Add(progressStageOne);
            progressStageTwo = Ui.Label("●  写入应用", 224, 110, 190, 22, 8.2f, Theme.Text, FontStyle.Regular);
            card.Controls.Add(progressStageTwo);
            progressStageThree = Ui.Label("●  完成设置", 430, 110, 190, 22, 8.2f, Theme.Faint, FontStyle.Regular);
            card.Controls.Add(progressStageThree);
            AddNotice(progressPage, "项目文件与账号信息只保存在本机。安装过程不会上传你的设计内容。", 322);
            // This button is permanently disabled and has no click handler. Cancelling from the
            // progress page goes through the footer button.
            var button = new UiButton();
            button.Text = "正在安装…";
            button.Location = new Point(56, 354);
            button.Size = new Size(648, 44);
            button.Enabled = false;
            button.FillColor = Theme.Accent;
            button.HoverColor = Theme.Accent;
            button.TextColor = Theme.AccentText;
            button.Font = Ui.Font(9.5f, FontStyle.Regular);
            button.AccessibleName = "正在安装";
            progressPage.Controls.Add(button);
        }

        private void BuildCompletePage()
        {
            var eyebrow = Ui.Label("安装完成", 56, 30, 180, 19, 8.1f, Theme.Faint, FontStyle.Regular);
            completePage.Controls.Add(eyebrow);
            var heading = Ui.Label("准备好了", 56, 50, 300, 44, 21f, Theme.Text, FontStyle.Bold);
            completePage.Controls.Add(heading);
            completePage.Controls.Add(BuildChip(AppVersion.Chip, 584, 54, 92, 24));
            var card = new RoundedPanel { Location = new Point(56, 132), Size = new Size(648, 142), FillColor = Theme.Surface, BorderColor = Theme.FieldBorder };
            completePage.Controls.Add(card);
            var badge = new RoundedPanel { Location = new Point(18, 18), Size = new Size(44, 44), FillColor = Theme.Accent, BorderColor = Theme.Accent, Radius = 11 };
            card.Controls.Add(badge);
            var check = Ui.Label("✓", 0, -1, 44, 44, 15f, Theme.AccentText, FontStyle.Bold);
            check.TextAlign = ContentAlignment.MiddleCenter;
            badge.Controls.Add(check);
            var title = Ui.Label("极物 VALNETRA Studio 已就绪", 78, 19, 360, 22, 9.2f, Theme.Text, FontStyle.Bold);
            card.Controls.Add(title);
            var subtitle = Ui.Label("应用文件和快捷方式已经配置完成。", 78, 41, 420, 20, 8.2f, Theme.Muted, FontStyle.Regular);
            card.Controls.Add(subtitle);
            var divider = new Panel { Location = new Point(18, 76), Size = new Size(612, 1), BackColor = Theme.Border };
            card.Controls.Add(divider);
            var shortcut = Ui.Label("桌面快捷方式", 18, 87, 190, 16, 7.8f, Theme.Faint, FontStyle.Regular);
            card.Controls.Add(shortcut);
            // The initial text is replaced after a real install with the created or not-created
            // text, depending on the options that were used.
            shortcutValue = Ui.Label("已创建", 18, 104, 190, 18, 8.2f, Theme.Text, FontStyle.Bold);
            card.Controls.Add(shortcutValue);
            var location = Ui.Label("安装位置", 348, 87, 190, 16, 7.8f, Theme.Faint, FontStyle.Regular);
            card.Controls.Add(location);
            var locationValue = Ui.Label("本地应用目录", 348, 104, 250, 18, 8.2f, Theme.Text, FontStyle.Bold);
            card.Controls.Add(locationValue);
            AddNotice(completePage, "你的项目、素材与设置会在首次启动后保存在本机。", 290);
            var button = new UiButton();
            button.Text = "启动极物";
            button.Location = new Point(56, 322);
            button.Size = new Size(648, 44);
            button.FillColor = Theme.Accent;
            button.HoverColor = Color.FromArgb(140, 167, 181);
            button.TextColor = Theme.AccentText;
            button.Font = Ui.Font(9.5f, FontStyle.Regular);
            button.AccessibleName = "启动极物";
            // Clicking launches the app if it exists and then closes the window either way.
            button.Click += delegate { LaunchInstalledApp(); };
            completePage.Controls.Add(button);
        }

        /// <summary>
        /// Comparing each page with the argument leaves only the matching page visible. An argument
        /// that is none of the three hides all of them.
        /// </summary>
        private void ShowPage(Panel page)
        {
            configPage.Visible = page == configPage;
            progressPage.Visible = page == progressPage;
            completePage.Visible = page == completePage;
        }

        /// <summary>
        /// Returns the window to the idle options page. It is used at startup and after a cancelled
        /// or failed install, so it re-enables the controls that StartInstall, FooterAction or
        /// OnFormClosing disabled. It clears the thread reference so closing works again.
        /// </summary>
        private void ShowConfig()
        {
            ShowPage(configPage);
            primaryButton.Enabled = true;
            footerButton.Enabled = true;
            footerButton.Text = "取消";
            footerButton.AccessibleName = "取消";
            footerText.Text = "适用于 Windows 10 / 11 · 64 位";
            if (CloseButton != null)
                CloseButton.Enabled = true;
            installThread = null;
            cancelRequested = false;
        }

        /// <summary>
        /// Shows the progress or complete page with fixed content without running an install. It
        /// matches "progress" or "complete" ignoring case, and any other value changes nothing.
        /// installThread stays null, so both close paths still close immediately.
        /// </summary>
        internal void ShowPreviewState(string state)
        {
            if (string.Equals(state, "progress", StringComparison.OrdinalIgnoreCase))
            {
                ShowPage(progressPage);
                SetProgress(68, "正在安装画布组件");
                footerText.Text = "准备文件 · 写入应用 · 完成设置";
                footerButton.Text = "取消";
                return;
            }
            if (string.Equals(state, "complete", StringComparison.OrdinalIgnoreCase))
            {
                ShowPage(completePage);
                footerText.Text = "极物，为设计而生";
                footerButton.Text = "关闭";
                footerButton.AccessibleName = "关闭";
                if (CloseButton != null)
                    CloseButton.Enabled = true;
            }
        }

        private void StartInstall()
        {
            // The path is trimmed before validation, so input made only of spaces counts as empty
            // and is rejected.
            var destination = pathInput.Text.Trim();
            if (destination.Length == 0)
            {
                ShowError("请选择安装位置。");
                return;
            }
            // Uses the engine's own threshold rather than the size shown on the page. An install
            // that fails this check never leaves the config page.
            if (InstallerEngine.GetAvailableBytes(destination) < InstallerEngine.MinimumFreeBytes)
            {
                ShowError("所选磁盘可用空间不足，请至少保留 360 MB。");
                return;
            }
            ShowPage(progressPage);
            footerButton.Text = "取消";
            footerButton.AccessibleName = "取消安装";
            footerText.Text = "准备文件 · 写入应用 · 完成设置";
            // Cleared again here so a cancel left over from an earlier run cannot stop the new
            // install at once.
            cancelRequested = false;
            SetProgress(0, "正在准备安装文件");
            var options = new InstallOptions();
            options.Destination = destination;
            options.CreateDesktopShortcut = desktopCheck.Checked;
            options.LaunchAfterInstall = launchCheck.Checked;
            // The Start-menu shortcut is always requested; only the desktop shortcut and launch
            // options come from the check tiles.
            options.CreateStartMenuShortcut = true;
            installThread = new System.Threading.Thread(new System.Threading.ThreadStart(delegate
            {
                try
                {
                    // Install runs synchronously on this worker. ReportProgress marshals each
                    // update to the UI, and the lambda lets the engine poll cancelRequested. Its
                    // return value is stored before the UI is told, so LaunchInstalledApp sees it.
                    completedInstall = InstallerEngine.Install(options, ReportProgress, delegate { return cancelRequested; });
                    OnUi(delegate
                    {
                        ShowPage(completePage);
                        // The summary uses the option that was requested, not a value returned by
                        // the engine.
                        shortcutValue.Text = options.CreateDesktopShortcut ? "已创建" : "未创建";
                        footerButton.Text = "关闭";
                        footerButton.AccessibleName = "关闭";
                        footerButton.Enabled = true;
                        footerText.Text = "极物，为设计而生";
                        if (CloseButton != null)
                            CloseButton.Enabled = true;
                        // Clearing the thread reference here, on the UI thread, turns the footer
                        // and header close back into plain close actions.
                        installThread = null;
                        cancelRequested = false;
                    });
                }
                catch (OperationCanceledException)
                {
                    OnUi(delegate
                    {
                        ShowConfig();
                        ShowError("安装已取消，应用文件没有变更。");
                    });
                }
                catch (Exception error)
                {
                    OnUi(delegate
                    {
                        ShowConfig();
                        ShowError(error.Message);
                    });
                }
            }));
            // As a background thread it cannot keep the process alive on its own if the UI exits.
            // OnFormClosing still blocks closing while it runs.
            installThread.IsBackground = true;
            installThread.Start();
        }

        /// <summary>
        /// Called from the worker thread, so it only queues the UI change and never touches
        /// controls directly.
        /// </summary>
        private void ReportProgress(int percent, string status)
        {
            OnUi(delegate { SetProgress(percent, status); });
        }

        /// <summary>
        /// Both stage one and stage two light up at 20%, and stage three at 90%. For example, 45
        /// shows the first two stages in text colour and the third faint. 95 lights all three.
        /// </summary>
        private void SetProgress(int percent, string status)
        {
            progressBar.Value = percent;
            progressPercent.Text = percent + "%";
            progressCardPercent.Text = percent + "%";
            progressStatus.Text = status;
            progressStageOne.ForeColor = percent >= 20 ? Theme.Text : Theme.Faint;
            progressStageTwo.ForeColor = percent >= 20 ? Theme.Text : Theme.Faint;
            progressStageThree.ForeColor = percent >= 90 ? Theme.Text : Theme.Faint;
        }

        /// <summary>
        /// On the complete page this closes. During an install it only sets cancelRequested and
        /// disables itself until the worker reports back through ShowConfig or the success
        /// callback. In every other case it closes the window.
        /// </summary>
        private void FooterAction()
        {
            if (completePage.Visible)
            {
                Close();
                return;
            }
            if (progressPage.Visible && installThread != null)
            {
                cancelRequested = true;
                footerButton.Text = "正在取消…";
                footerButton.Enabled = false;
                return;
            }
            Close();
        }

        private void LaunchInstalledApp()
        {
            // The app is started only when a completed install exists and its executable file is
            // present. It runs through the shell with the install folder as its working directory.
            if (completedInstall != null && File.Exists(completedInstall.ExecutablePath))
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = completedInstall.ExecutablePath;
                startInfo.WorkingDirectory = completedInstall.InstallDirectory;
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            // Closes even when nothing was launched, since this button only appears once the
            // install is done and installThread is cleared.
            Close();
        }

        /// <summary>
        /// The folder from the browse dialog is treated as a parent: the product folder is appended
        /// to it. For example, picking D:\Apps gives D:\Apps\VALNETRA Studio.
        /// </summary>
        private void ChooseDirectory()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择极物 VALNETRA Studio 的安装位置";
                dialog.ShowNewFolderButton = true;
                // The dialog opens at the current text, which is normally the full product folder.
                // Choosing a folder appends the product name again, so re-confirming
                // D:\Apps\VALNETRA Studio gives D:\Apps\VALNETRA Studio\VALNETRA Studio.
                dialog.SelectedPath = pathInput.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    pathInput.Text = Path.Combine(dialog.SelectedPath, "VALNETRA Studio");
            }
            // Runs even when the dialog is cancelled or the path did not change, cases in which
            // TextChanged would not fire.
            UpdateAvailableSpace();
        }

        private void UpdateAvailableSpace()
        {
            var bytes = InstallerEngine.GetAvailableBytes(pathInput.Text);
            // Zero or a negative value from the engine is treated as unreadable rather than as a
            // full disk.
            availableLabel.Text = bytes > 0 ? "可用  " + FormatBytes(bytes) : "可用  无法读取";
        }

        /// <summary>
        /// Uses 1024-based units: at least 1 GiB prints one decimal in GB, anything smaller prints
        /// whole MB. For example, 1,610,612,736 bytes gives "1.5 GB" and 524,288,000 bytes gives
        /// "500 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L)
            {
                var gigabytes = bytes / 1024.0 / 1024.0 / 1024.0;
                return gigabytes.ToString("0.0") + " GB";
            }
            return (bytes / 1024.0 / 1024.0).ToString("0") + " MB";
        }

        /// <summary>
        /// Shows the message modally with this window as owner, blocking the UI thread until it is
        /// dismissed. The using block disposes the dialog afterwards.
        /// </summary>
        private void ShowError(string message)
        {
            using (var dialog = new ErrorDialog(message))
                dialog.ShowDialog(this);
        }

        /// <summary>
        /// Posts the action to the UI thread with BeginInvoke, so the worker never waits on the UI.
        /// Updates are dropped once the window is disposed or has no handle. The catch covers the
        /// handle being destroyed between the check and the call, which makes BeginInvoke throw
        /// InvalidOperationException.
        /// </summary>
        private void OnUi(Action action)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While the worker is alive the close is refused and turned into a cancel request. The
            // window then stays open until the worker reports cancel, failure or success, and the
            // user can close from there.
            if (installThread != null && installThread.IsAlive)
            {
                cancelRequested = true;
                e.Cancel = true;
                footerButton.Enabled = false;
                footerButton.Text = "正在取消…";
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// A modal message box in the same dark style. The header close and the acknowledge button both
    /// just close it, and the caller's using block disposes it.
    /// </summary>
    internal sealed class ErrorDialog : DarkWindow
    {
        internal ErrorDialog(string message)
            : base(new Size(480, 260))
        {
            Text = "极物";
            BuildHeader(true, delegate { Close(); });
            var heading = Ui.Label("需要处理", 48, 78, 380, 38, 17f, Theme.Text, FontStyle.Bold);
            Controls.Add(heading);
            // The message area is a fixed 384 by 58 label, so a long exception message may not
            // fit.
            var detail = Ui.Label(message, 48, 116, 384, 58, 9f, Theme.Muted, FontStyle.Regular);
            Controls.Add(detail);
            var button = new UiButton();
            button.Text = "知道了";
            button.Location = new Point(48, 188);
            button.Size = new Size(384, 42);
            button.FillColor = Theme.Accent;
            button.HoverColor = Color.FromArgb(140, 167, 181);
            button.TextColor = Theme.AccentText;
            button.DialogResult = DialogResult.OK;
            button.AccessibleName = "知道了";
            button.Click += delegate { Close(); };
            Controls.Add(button);
        }
    }
}
