/*
 * Sets TLS 1.2 and 1.3 for web requests, then either runs the uninstall or cleanup path chosen by
 * command-line switches or opens the launcher window. A named mutex admits one launcher window per
 * session at a time; a second start shows a message and exits.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Gantry
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // /uninstall is the switch Installer.Install writes into UninstallString.
            if (args.Contains("/uninstall")) { Installer.Uninstall(); return; }

            // Runs after /uninstall — see Installer.Cleanup.
            var idx = Array.IndexOf(args, "/cleanup");
            // The folder is the argument right after /cleanup; a trailing /cleanup with nothing
            // after it falls through to a normal launch.
            if (idx >= 0 && idx + 1 < args.Length) { Installer.Cleanup(args[idx + 1]); return; }

            bool createdNew;
            // The mutex is held for the whole Application.Run, so later starts are turned away
            // until the window closes.
            using (var mutex = new Mutex(true, "Gantry.Launcher.Single", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("The RiftLine launcher is already open.", Config.AppName);
                    return;
                }
                Application.Run(new LauncherForm());
            }
        }
    }
}
