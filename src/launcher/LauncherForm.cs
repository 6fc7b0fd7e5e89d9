/*
 * A small fixed-size window that installs the launcher, keeps the game folder up to date and
 * starts the game. Run from its installed location, it migrates old registry state and checks for
 * updates once shown; run from anywhere else, it offers a folder and an Install button. The one
 * button's caption doubles as the form's state, and OnAction dispatches on it. Check does the
 * manifest fetch, self-update and downloads on a worker thread, and Patcher progress reaches the
 * controls through BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Gantry
{
    class LauncherForm : Form
    {
        readonly TextBox folder = new TextBox { Left = 12, Top = 12, Width = 456 };
        readonly Label status = new Label { Left = 12, Top = 44, Width = 456 };
        readonly ProgressBar bar = new ProgressBar { Left = 12, Top = 72, Width = 456 };
        readonly Button action = new Button { Left = 368, Top = 104, Width = 100, Height = 28 };
        readonly Patcher patcher = new Patcher();
        /// <summary>
        /// Replaced on every Check and shared by the Cancel button and FormClosing; the Cancel
        /// caption only appears after Check has set it.
        /// </summary>
        CancellationTokenSource cts;

        public LauncherForm()
        {
            Text = Config.AppName;
            ClientSize = new Size(480, 144);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Controls.AddRange(new Control[] { folder, status, bar, action });
            action.Click += (s, e) => OnAction();
            FormClosing += (s, e) => cts?.Cancel();
            // Report is called from the worker thread, so updates are marshalled to the UI thread;
            // p is a fraction, e.g. 0.42 becomes 42 and anything above 1 is capped at 100.
            patcher.Report = (s, p) => BeginInvoke((Action)(() =>
            {
                status.Text = s;
                bar.Value = (int)Math.Min(100, p * 100);
            }));

            // The check waits for Shown, so the window handle that BeginInvoke needs already
            // exists.
            if (Installer.RunningInstalled())
            {
                Installer.MigrateFromGantry();
                folder.Visible = false;
                Shown += (s, e) => Check();
            }
            else
            {
                // A registered install folder wins over the default.
                folder.Text = Installer.InstalledDir() ?? Config.DefaultDir;
                action.Text = "Install";
            }
        }

        void OnAction()
        {
            // Any caption other than the three named ones, such as "Retry", starts a new check.
            switch (action.Text)
            {
                case "Install": Install(); break;
                case "Cancel": cts.Cancel(); break;
                case "Play": Play(); break;
                default: Check(); break;
            }
        }

        void Install()
        {
            var dir = folder.Text.Trim();
            // Whitespace-only input trims to empty and is rejected here.
            if (dir.Length == 0) { status.Text = "Choose a folder to install into."; return; }
            // On failure the message is shown and the caption stays "Install", so the user can try
            // again.
            try { Installer.Install(dir); }
            catch (Exception ex) { status.Text = ex.Message; return; }
            folder.Enabled = false;
            Check();
        }

        async void Check()
        {
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            action.Text = "Cancel";
            status.Text = "Checking for updates…";
            try
            {
                // Returns true only when UpdateSelf swapped the exe, in which case no game files
                // are downloaded.
                var restart = await Task.Run(() =>
                {
                    patcher.Dir = Installer.InstalledDir();
                    var m = patcher.FetchManifest();
                    if (Installer.UpdateSelf(m)) return true;
                    // Versions reads patcher.Remote, so it must come after FetchManifest.
                    patcher.Report(Versions(), 0);
                    patcher.Download(patcher.Needed(ct), ct);
                    return false;
                });
                if (restart)
                {
                    // SelfPath now holds the new exe, so this starts the updated launcher.
                    Process.Start(Installer.SelfPath);
                    Close();
                    return;
                }
                status.Text = Versions();
                bar.Value = 100;
                action.Text = "Play";
            }
            catch (Exception ex)
            {
                // Cancellation and errors both end with "Retry", which routes back to Check.
                status.Text = ex is OperationCanceledException ? "Cancelled." : ex.Message;
                action.Text = "Retry";
            }
        }

        string Versions() =>
            $"Installed: {patcher.InstalledVersion() ?? "none yet"}  ·  Available: {patcher.Remote.version}";

        void Play()
        {
            // The working directory is set to the install folder, so files the game writes with
            // relative paths land there.
            Process.Start(new ProcessStartInfo(Path.Combine(patcher.Dir, patcher.Remote.exe)) { WorkingDirectory = patcher.Dir });
            Close();
        }
    }
}
