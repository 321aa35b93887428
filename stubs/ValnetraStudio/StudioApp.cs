// Stand-in for VALNETRA Studio, the app that setup installs. The real app is no part of this
// project; this window only shows its name, so that setup has a payload to install and start.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valnetra.Installer
{
    static class StudioApp
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Form window = new Form();
            window.Text = "VALNETRA Studio";
            window.ClientSize = new Size(480, 200);
            Label name = new Label();
            name.Text = "极物 VALNETRA Studio";
            name.Dock = DockStyle.Fill;
            name.TextAlign = ContentAlignment.MiddleCenter;
            window.Controls.Add(name);
            Application.Run(window);
        }
    }
}
