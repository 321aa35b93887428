/*
 * A WinForms uninstaller that deletes the application files from the folder its own executable
 * sits in, then arranges for that folder itself to be removed once the window closes. The window
 * moves through a confirm page, a progress page and a completion page. StartUninstall runs
 * UninstallEngine.RemoveFiles on a background thread, and every UI update from that thread is
 * routed through OnUi. OnFormClosing blocks closing while the worker runs and schedules the folder
 * removal only after a successful run. Main can also run the removal silently, or render one page
 * to a PNG without user interaction.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace Valnetra.Installer
{
    /// <summary>
    /// Fixed version and label strings. In this file only Chip is read, as the badge on the confirm
    /// page.
    /// </summary>
    static class AppVersion
    {
        public const string Display = "0.4.46";
        public const string Assembly = "0.4.46.0";
        public const string Chip = "0.4.46  BETA";
        public const string Marker = "VALNETRA Studio\r\nVersion=0.4.46\r\nBrand=mirovia\r\n";
        public const string InstallerFileName = "VALNETRA-Studio-0.4.46-Beta-Setup.exe";
    }

    sealed class UninstallerWindow : DarkWindow
    {
        /// <summary>
        /// The three pages overlap in the same client area. ShowPage keeps exactly one of them
        /// visible.
        /// </summary>
        readonly Panel confirmPage;
        readonly Panel progressPage;
        readonly Panel completePage;
        readonly UiButton footerButton;
        readonly Label footerText;
        readonly Label progressPercent;
        readonly Label progressStatus;
        readonly ProgressBarEx progressBar;
        /// <summary>
        /// The folder holding the running executable. It is both the target of RemoveFiles and the
        /// folder scheduled for removal when the window closes.
        /// </summary>
        readonly string installDirectory;
        /// <summary>
        /// Non-null from StartUninstall until the worker's success or failure callback clears it on
        /// the UI thread. The header close, FooterAction and OnFormClosing all check it to refuse
        /// closing mid-run.
        /// </summary>
        Thread uninstallThread;
        /// <summary>
        /// Read on the worker thread through the cancelled delegate passed to RemoveFiles, which is
        /// why it is volatile.
        /// </summary>
        volatile bool cancelRequested;
        /// <summary>
        /// Set only after RemoveFiles returns without throwing. OnFormClosing uses it to tell a
        /// real completion apart from the preview state, which shows the same page.
        /// </summary>
        bool filesRemoved;

        internal UninstallerWindow() : base(new Size(760, 540))
        {
            installDirectory = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            Text = "mirovia VALNETRA Studio";

            // The header close callback is ignored while an uninstall thread exists, so the window
            // cannot be dismissed during removal.
            BuildHeader(true, delegate
            {
                if (uninstallThread == null) Close();
            });
            BuildFooter();

            // Pages are created before any content is added, because AddTitle, AddNotice and
            // BuildChip attach controls to them.
            confirmPage = NewPage();
            progressPage = NewPage();
            completePage = NewPage();
            Controls.Add(confirmPage);
            Controls.Add(progressPage);
            Controls.Add(completePage);

            // 确认页
            AddTitle(confirmPage, "移除极物", "只删除应用文件，不会删除项目和素材。");
            confirmPage.Controls.Add(BuildChip(AppVersion.Chip, 584, 54, 92, 24));

            RoundedPanel box = new RoundedPanel();
            box.Location = new Point(56, 132);
            box.Size = new Size(648, 150);
            box.FillColor = Theme.Surface;
            box.BorderColor = Theme.FieldBorder;
            confirmPage.Controls.Add(box);
            box.Controls.Add(Ui.Label("mirovia VALNETRA Studio", 18, 18, 410, 25, 9.6f, Theme.Text, FontStyle.Bold));
            box.Controls.Add(Ui.Label(installDirectory, 18, 48, 600, 24, 8.1f, Theme.Muted, FontStyle.Regular));
            Panel separator = new Panel();
            // The separator is 612 wide, which is the 648-wide box minus 18 pixels of inset on
            // each side.
            separator.Location = new Point(18, 83);
            separator.Size = new Size(612, 1);
            separator.BackColor = Theme.Border;
            box.Controls.Add(separator);
            box.Controls.Add(Ui.Label("会保留", 18, 96, 100, 18, 7.8f, Theme.Faint, FontStyle.Regular));
            box.Controls.Add(Ui.Label("项目、导出文件、素材与账号设置", 18, 114, 350, 20, 8.2f, Theme.Text, FontStyle.Regular));
            box.Controls.Add(Ui.Label("会移除", 392, 96, 100, 18, 7.8f, Theme.Faint, FontStyle.Regular));
            box.Controls.Add(Ui.Label("应用、快捷方式和卸载信息", 392, 114, 240, 20, 8.2f, Theme.Text, FontStyle.Regular));
            AddNotice(confirmPage, "请先关闭极物。卸载过程中不会改动你的项目和素材。", 298);

            UiButton confirm = new UiButton();
            confirm.Text = "卸载极物";
            confirm.Location = new Point(56, 334);
            confirm.Size = new Size(648, 44);
            confirm.FillColor = Theme.Danger;
            confirm.HoverColor = Color.FromArgb(181, 115, 106);
            confirm.TextColor = Color.FromArgb(255, 248, 245);
            confirm.Font = Ui.Font(9.5f, FontStyle.Regular);
            confirm.AccessibleName = "卸载极物";
            confirm.Click += delegate { StartUninstall(); };
            confirmPage.Controls.Add(confirm);

            // 进度页
            progressPage.Controls.Add(Ui.Label("正在卸载", 56, 30, 180, 19, 8.1f, Theme.Faint, FontStyle.Regular));
            progressPage.Controls.Add(Ui.Label("正在清理应用", 56, 50, 460, 44, 21f, Theme.Text, FontStyle.Bold));
            progressPage.Controls.Add(Ui.Label("项目和素材不会被删除。", 56, 94, 460, 22, 8.4f, Theme.Muted, FontStyle.Regular));
            // Right-aligned at x 670 with width 34, so its right edge is at 704 (56 + 648) and
            // lines up with the progress box below.
            progressPercent = Ui.Label("0%", 670, 104, 34, 22, 8.4f, Theme.Text, FontStyle.Bold);
            progressPercent.TextAlign = ContentAlignment.MiddleRight;
            progressPage.Controls.Add(progressPercent);
            RoundedPanel progressBox = new RoundedPanel();
            progressBox.Location = new Point(56, 132);
            progressBox.Size = new Size(648, 104);
            progressBox.FillColor = Theme.Surface;
            progressBox.BorderColor = Theme.FieldBorder;
            progressPage.Controls.Add(progressBox);
            progressStatus = Ui.Label("正在移除应用文件", 18, 19, 430, 22, 8.7f, Theme.Text, FontStyle.Bold);
            progressBox.Controls.Add(progressStatus);
            progressBar = new ProgressBarEx();
            progressBar.Location = new Point(18, 54);
            progressBar.Size = new Size(612, 8);
            progressBar.Value = 0;
            progressBox.Controls.Add(progressBar);
            progressPage.Controls.Add(BuildChip("本地卸载", 584, 104, 92, 24));

            // 完成页
            completePage.Controls.Add(Ui.Label("卸载完成", 56, 30, 180, 19, 8.1f, Theme.Faint, FontStyle.Regular));
            completePage.Controls.Add(Ui.Label("已移除", 56, 50, 300, 44, 21f, Theme.Text, FontStyle.Bold));
            RoundedPanel completeBox = new RoundedPanel();
            completeBox.Location = new Point(56, 132);
            completeBox.Size = new Size(648, 120);
            completeBox.FillColor = Theme.Surface;
            completeBox.BorderColor = Theme.FieldBorder;
            completePage.Controls.Add(completeBox);
            RoundedPanel mark = new RoundedPanel();
            mark.Location = new Point(18, 18);
            mark.Size = new Size(44, 44);
            mark.FillColor = Theme.Accent;
            mark.BorderColor = Theme.Accent;
            mark.Radius = 11;
            completeBox.Controls.Add(mark);
            // A y offset of -1 nudges the check glyph up a pixel inside the 44×44 accent square.
            Label markText = Ui.Label("✓", 0, -1, 44, 44, 15f, Theme.AccentText, FontStyle.Bold);
            markText.TextAlign = ContentAlignment.MiddleCenter;
            mark.Controls.Add(markText);
            completeBox.Controls.Add(Ui.Label("mirovia VALNETRA Studio 已移除", 78, 19, 420, 22, 9.4f, Theme.Text, FontStyle.Bold));
            completeBox.Controls.Add(Ui.Label("项目、导出文件和素材仍保留在本机。", 78, 42, 420, 20, 8.2f, Theme.Muted, FontStyle.Regular));
            completeBox.Controls.Add(Ui.Label("安装目录将在窗口关闭后自动清理。", 18, 82, 600, 20, 8.1f, Theme.Faint, FontStyle.Regular));
            AddNotice(completePage, "感谢使用极物。", 284);

            footerText = Ui.Label("mirovia，为设计而生", 38, 0, 430, 56, 8.2f, Theme.Faint, FontStyle.Regular);
            FooterPanel.Controls.Add(footerText);
            Label footerMark = Ui.Label("●", 24, 16, 12, 24, 6.5f, Theme.Accent, FontStyle.Regular);
            FooterPanel.Controls.Add(footerMark);
            footerButton = new UiButton();
            footerButton.Text = "取消";
            // At x 682 with width 58, the button ends at 740, leaving 20 pixels to the 760-wide
            // window edge.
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
            footerButton.Click += delegate { FooterAction(); };
            FooterPanel.Controls.Add(footerButton);

            // The window always opens on the confirm page. Only ShowPreviewState or a finished run
            // moves it to the completion page without going through progress.
            ShowPage(confirmPage);
        }

        /// <summary>
        /// Each page starts at y 52, below the header, and is 432 tall, ending at 484. That leaves
        /// the bottom 56 pixels of the 540-high window to the footer, matching the 56-high footer
        /// label.
        /// </summary>
        Panel NewPage()
        {
            Panel panel = new Panel();
            panel.Location = new Point(0, 52);
            panel.Size = new Size(760, 432);
            panel.BackColor = Theme.Window;
            return panel;
        }

        void AddTitle(Control page, string titleText, string copyText)
        {
            Label title = Ui.Label(titleText, 56, 50, 460, 44, 21f, Theme.Text, FontStyle.Bold);
            page.Controls.Add(title);
            Label copy = Ui.Label(copyText, 56, 94, 500, 22, 8.4f, Theme.Muted, FontStyle.Regular);
            page.Controls.Add(copy);
        }

        /// <summary>
        /// The label fills the whole chip and is centred, so the text stays centred for any width
        /// and height passed in.
        /// </summary>
        RoundedPanel BuildChip(string text, int x, int y, int width, int height)
        {
            RoundedPanel chip = new RoundedPanel();
            chip.Location = new Point(x, y);
            chip.Size = new Size(width, height);
            chip.FillColor = Theme.Header;
            chip.BorderColor = Theme.Border;
            chip.Radius = 6;
            Label label = Ui.Label(text, 0, 0, width, height, 7.4f, Theme.Muted, FontStyle.Bold);
            label.TextAlign = ContentAlignment.MiddleCenter;
            chip.Controls.Add(label);
            return chip;
        }

        void AddNotice(Control page, string text, int y)
        {
            Label dot = Ui.Label("●", 56, y, 15, 20, 7.5f, Theme.Accent, FontStyle.Regular);
            page.Controls.Add(dot);
            Label label = Ui.Label(text, 72, y, 630, 25, 8.1f, Theme.Faint, FontStyle.Regular);
            page.Controls.Add(label);
        }

        /// <summary>
        /// Comparing against all three fields means passing any other panel hides every page.
        /// </summary>
        void ShowPage(Panel page)
        {
            confirmPage.Visible = (page == confirmPage);
            progressPage.Visible = (page == progressPage);
            completePage.Visible = (page == completePage);
        }

        /// <summary>
        /// Must run on the UI thread. It disables the footer button before starting the worker so
        /// the run cannot be started twice or closed from the footer.
        /// </summary>
        void StartUninstall()
        {
            ShowPage(progressPage);
            footerButton.Text = "请稍候";
            footerButton.Enabled = false;
            cancelRequested = false;
            uninstallThread = new Thread(delegate()
            {
                try
                {
                    // Progress reports arrive on the worker thread, so each one is posted to the
                    // UI thread rather than touching the controls directly.
                    Action<int, string> report = delegate(int value, string status)
                    {
                        OnUi(delegate
                        {
                            progressBar.Value = value;
                            progressPercent.Text = value + "%";
                            progressStatus.Text = status;
                        });
                    };
                    Func<bool> cancelled = delegate { return cancelRequested; };
                    // Blocks the worker until removal finishes or throws. Any exception skips the
                    // success block and lands in the catch below.
                    UninstallEngine.RemoveFiles(installDirectory, report, cancelled);
                    OnUi(delegate
                    {
                        ShowPage(completePage);
                        footerText.Text = "mirovia，为设计而生";
                        footerButton.Text = "关闭";
                        footerButton.Enabled = true;
                        footerButton.AccessibleName = "关闭";
                        if (CloseButton != null) CloseButton.Enabled = true;
                        // filesRemoved is set and uninstallThread cleared inside the same UI
                        // callback, so OnFormClosing never sees a finished thread without the
                        // flag.
                        filesRemoved = true;
                        uninstallThread = null;
                    });
                }
                catch (Exception error)
                {
                    // On failure the window returns to the confirm page with the thread cleared,
                    // so the user can retry or close. The error dialog is shown modally over this
                    // window.
                    OnUi(delegate
                    {
                        ShowPage(confirmPage);
                        footerButton.Text = "取消";
                        footerButton.Enabled = true;
                        if (CloseButton != null) CloseButton.Enabled = true;
                        uninstallThread = null;
                        using (UninstallErrorDialog dialog = new UninstallErrorDialog(error.Message))
                            dialog.ShowDialog(this);
                    });
                }
            });
            // As a background thread it does not keep the process alive if the application exits
            // while it is still running.
            uninstallThread.IsBackground = true;
            uninstallThread.Start();
        }

        /// <summary>
        /// On the completion page the footer closes the window. Otherwise it closes only when no
        /// worker exists, so the disabled "wait" state also ignores clicks.
        /// </summary>
        void FooterAction()
        {
            if (completePage.Visible) { Close(); return; }
            if (uninstallThread != null) return;
            Close();
        }

        /// <summary>
        /// Switches to the completion page for snapshots without setting filesRemoved, so closing
        /// from this state schedules no folder removal. Any state other than "complete", in any
        /// letter case, leaves the page unchanged.
        /// </summary>
        internal void ShowPreviewState(string state)
        {
            if (String.Equals(state, "complete", StringComparison.OrdinalIgnoreCase))
            {
                ShowPage(completePage);
                footerText.Text = "mirovia，为设计而生";
                footerButton.Text = "关闭";
                footerButton.Enabled = true;
                footerButton.AccessibleName = "关闭";
            }
        }

        /// <summary>
        /// Posts asynchronously with BeginInvoke, so the worker never waits on the UI thread. Calls
        /// made after the window is disposed, or before its handle exists, are dropped.
        /// </summary>
        void OnUi(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling the close while the worker is alive keeps the window and its controls in
            // place for the worker's pending OnUi callbacks.
            if (uninstallThread != null && uninstallThread.IsAlive)
            {
                e.Cancel = true;
                return;
            }
            // The install folder is scheduled for removal only when the completion page is
            // showing after a removal ran; closing from the confirm page, after a failed run, or
            // from the snapshot's complete page leaves the folder in place.
            if (completePage.Visible && filesRemoved)
            {
                // Removal is deferred until close because the running executable lives in that
                // folder. A failure to schedule does not stop the window from closing.
                try { UninstallEngine.ScheduleDirectoryRemoval(installDirectory); }
                catch { }
            }
            base.OnFormClosing(e);
        }
    }

    sealed class UninstallErrorDialog : DarkWindow
    {
        internal UninstallErrorDialog(string message) : base(new Size(480, 260))
        {
            Text = "mirovia";
            BuildHeader(true, delegate { Close(); });
            Controls.Add(Ui.Label("需要处理", 48, 78, 380, 38, 17f, Theme.Text, FontStyle.Bold));
            Controls.Add(Ui.Label(message, 48, 116, 384, 58, 9f, Theme.Muted, FontStyle.Regular));
            UiButton ok = new UiButton();
            ok.Text = "知道了";
            ok.Location = new Point(48, 188);
            ok.Size = new Size(384, 42);
            ok.FillColor = Theme.Accent;
            ok.HoverColor = Color.FromArgb(140, 167, 181);
            ok.TextColor = Theme.AccentText;
            ok.AccessibleName = "知道了";
            ok.Click += delegate { Close(); };
            Controls.Add(ok);
        }
    }

    static class UninstallerProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The silent mode shows no window. It returns exit code 0 on success and 1 if either
            // removal step throws.
            bool silent = Array.IndexOf(args, "--silent") >= 0;
            string dir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            if (silent)
            {
                try
                {
                    // Progress reports are discarded and cancellation is never requested, so
                    // removal runs to the end or throws.
                    UninstallEngine.RemoveFiles(dir, delegate { }, delegate { return false; });
                    UninstallEngine.ScheduleDirectoryRemoval(dir);
                    return 0;
                }
                catch { return 1; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The --snapshot flag needs a following argument as the output path. For example, args
            // {"--snapshot", "out.png", "--complete"} gives index 0, length 3 > 1, and saves the
            // completion page to out.png. If "--snapshot" is the last argument, the program falls
            // through to the normal interactive run.
            int snapshot = Array.IndexOf(args, "--snapshot");
            if (snapshot >= 0 && args.Length > snapshot + 1)
            {
                using (UninstallerWindow window = new UninstallerWindow())
                {
                    if (Array.IndexOf(args, "--complete") >= 0) window.ShowPreviewState("complete");
                    window.Show();
                    // Processes pending messages so the freshly shown window lays out and paints
                    // before it is captured.
                    Application.DoEvents();
                    using (Bitmap picture = new Bitmap(window.Width, window.Height))
                    {
                        // The bitmap matches the window's outer size, so the capture includes the
                        // custom header and footer.
                        window.DrawToBitmap(picture, new Rectangle(0, 0, window.Width, window.Height));
                        picture.Save(args[snapshot + 1], ImageFormat.Png);
                    }
                    window.Close();
                }
                return 0;
            }
            // Blocks until the window closes. The interactive path always returns 0, even if the
            // uninstall failed.
            Application.Run(new UninstallerWindow());
            return 0;
        }
    }
}
