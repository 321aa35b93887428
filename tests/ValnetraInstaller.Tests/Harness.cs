using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests change this process's folder and environment, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valnetra.Installer
{
    /// <summary>
    /// A scratch folder with its own HOME and temp folder, in which the built setup and uninstaller
    /// run under Mono as a user starts them, with the stand-ins of stubs/ on PATH.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        internal static readonly string Setup = typeof(InstallerEngine).Assembly.Location;
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "valnetra-test-" + Guid.NewGuid().ToString("N"));

        internal Sandbox()
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
        }

        internal string Home { get { return Path.Combine(Root, "home"); } }
        internal string Temp { get { return Path.Combine(Root, "tmp"); } }
        internal string Target { get { return Path.Combine(Root, "apps", "VALNETRA Studio"); } }
        internal string Desktop { get { return Path.Combine(Home, "Desktop"); } }
        internal string Log { get { return Path.Combine(Temp, "valnetra-silent-install.log"); } }

        internal static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        /// <summary>
        /// Starts a .exe under Mono in the sandbox, as root or, given a user, as that user.
        /// </summary>
        internal Process Start(string exe, string arguments, string user = null)
        {
            string mono = "mono " + Quote(exe) + " " + arguments;
            var info = new ProcessStartInfo(user == null ? "mono" : "setpriv",
                user == null ? mono.Substring(5) : "--reuid=" + user + " --regid=nogroup --clear-groups " + mono);
            info.UseShellExecute = false;
            info.WorkingDirectory = Root;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Temp;
            info.EnvironmentVariables["XDG_DESKTOP_DIR"] = Desktop;
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        internal int Run(string exe, string arguments, string user = null)
        {
            using (Process process = Start(exe, arguments, user))
            {
                Assert.True(process.WaitForExit(120000), "timed out: " + exe);
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Lets another user write to the sandbox's home and temp folders, and nothing else.
        /// </summary>
        internal void OpenTo(string user)
        {
            using (Process chown = Process.Start("chown", "-R " + user + " " + Quote(Home) + " " + Quote(Temp)))
            {
                chown.WaitForExit();
                Assert.Equal(0, chown.ExitCode);
            }
        }

        /// <summary>
        /// Points this process's desktop, start menu (Mono's is the current folder) and PATH at
        /// the sandbox, for what the window tests install in-process.
        /// </summary>
        internal void Enter()
        {
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            Environment.CurrentDirectory = Root;
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Stubs))
            {
                Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            }
        }

        internal Type UninstallerType(string name)
        {
            return Assembly.LoadFrom(Path.Combine(Target, "Uninstall.exe")).GetType("Valnetra.Installer." + name);
        }

        /// <summary>
        /// Removes what an in-process install wrote through the UninstallEngine that setup put
        /// into the install folder, as the uninstaller calls it.
        /// </summary>
        internal void RemoveWithUninstaller()
        {
            UninstallerType("UninstallEngine").GetMethod("RemoveFiles", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { Target, (Action<int, string>)delegate { }, (Func<bool>)delegate { return false; } });
        }

        public void Dispose()
        {
            InstallerEngine.TerminateProcessesUnderTarget(Target, null);
            Environment.CurrentDirectory = Path.GetTempPath();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// Runs a window test on a UI thread of its own. Modal dialogs that open meanwhile are
    /// answered: their labels are kept in Dialogs, then one with an accept button (the folder
    /// picker) is accepted and any other closed.
    /// </summary>
    internal static class WindowDriver
    {
        internal static readonly List<string> Dialogs = new List<string>();

        internal static void Run(Action test)
        {
            Dialogs.Clear();
            Exception failure = null;
            var thread = new Thread(delegate()
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { AnswerDialogs(); };
                timer.Start();
                try { test(); }
                catch (Exception error) { failure = error; }
                timer.Dispose();
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        private static void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
            {
                Dialogs.Add(string.Join("|", All(form).OfType<Label>().Select(label => label.Text)));
                if (form.AcceptButton != null)
                {
                    form.AcceptButton.PerformClick();
                }
                else
                {
                    form.Close();
                }
            }
        }

        internal static void PumpUntil(Func<bool> done)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the window");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        internal static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control grandchild in All(child))
                {
                    yield return grandchild;
                }
            }
        }

        /// <summary>
        /// The control of that type whose accessible name or text is the one given.
        /// </summary>
        internal static T Find<T>(Control root, string name) where T : Control
        {
            return All(root).OfType<T>().First(control => control.AccessibleName == name || control.Text == name);
        }

        internal static void Click(Control root, string name)
        {
            Find<Button>(root, name).PerformClick();
        }
    }
}
