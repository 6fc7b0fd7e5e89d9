/*
 * Installs, migrates and uninstalls the launcher for the current user only. It copies the running
 * executable into an install folder, records that folder under HKCU, and writes an Add/Remove
 * Programs entry plus Start menu and desktop shortcuts through the shell link COM object.
 * InstalledDir reads back the value Install writes, and RunningInstalled, MigrateFromGantry and
 * Uninstall all start from it. Uninstall removes the shortcuts and keys, then starts a temp copy
 * of the executable with /cleanup so the folder can be deleted after this process ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Gantry
{
    static partial class Installer
    {
        public static string SelfPath => Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Returns null when the key or the InstallDir value is missing, or when the value is not a
        /// string.
        /// </summary>
        public static string InstalledDir()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Config.RegKey))
                return key?.GetValue("InstallDir") as string;
        }

        public static bool RunningInstalled()
        {
            var dir = InstalledDir();
            // Both sides are normalised and stripped of trailing backslashes before a
            // case-insensitive compare, so C:\Games\RiftLine\ and c:\games\riftline match.
            return dir != null &&
                   string.Equals(Path.GetFullPath(Path.GetDirectoryName(SelfPath)).TrimEnd('\\'),
                                 Path.GetFullPath(dir).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }

        // A pre-rebrand install gets its Gantry shortcuts and uninstall entry renamed; the launch target stays.
        public static void MigrateFromGantry()
        {
            // Every failure is swallowed, so a half-done migration does not stop the caller.
            try
            {
                var dir = InstalledDir();
                if (dir == null) return;
                var oldExe = Path.Combine(dir, Config.LauncherExe);
                foreach (var folder in new[] { Environment.SpecialFolder.Programs,
                                               Environment.SpecialFolder.DesktopDirectory })
                {
                    var old = Path.Combine(Environment.GetFolderPath(folder), "Gantry.lnk");
                    if (File.Exists(old))
                    {
                        // The new shortcut targets the launcher exe in the install folder, whose
                        // file name is unchanged.
                        Shortcut(Path.Combine(Environment.GetFolderPath(folder), "RiftLine.lnk"), oldExe, dir);
                        File.Delete(old);
                    }
                }
                // Opened writable; does nothing if no uninstall entry exists, and only rewrites
                // the names when DisplayName differs.
                using (var uk = Registry.CurrentUser.OpenSubKey(Config.UninstallKey, true))
                    if (uk != null && (uk.GetValue("DisplayName") as string) != Config.AppName)
                    {
                        uk.SetValue("DisplayName", Config.AppName);
                        uk.SetValue("Publisher", Config.AppName);
                    }
            }
            catch { }
        }

        public static void Install(string dir)
        {
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, Config.LauncherExe);
            // Skips the copy when already running from the target path, because a file cannot be
            // copied onto itself; otherwise any existing exe is overwritten.
            if (!string.Equals(Path.GetFullPath(SelfPath), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                File.Copy(SelfPath, exe, true);

            using (var key = Registry.CurrentUser.CreateSubKey(Config.RegKey))
                key.SetValue("InstallDir", dir);
            using (var key = Registry.CurrentUser.CreateSubKey(Config.UninstallKey))
            {
                key.SetValue("DisplayName", Config.AppName);
                key.SetValue("Publisher", Config.AppName);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("InstallLocation", dir);
                // Add/Remove Programs runs this command, and Program.Main routes /uninstall to
                // Uninstall.
                key.SetValue("UninstallString", $"\"{exe}\" /uninstall");
                // These DWORD flags hide the Modify and Repair options in the uninstall list.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RiftLine.lnk"), exe, dir);
            // Each old shortcut is deleted in its own try, so a failure on one neither skips the
            // other nor aborts the install.
            foreach (var stale in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Gantry.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Gantry.lnk") })
                try { if (File.Exists(stale)) File.Delete(stale); } catch { }
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RiftLine.lnk"), exe, dir);
        }

        /// <summary>
        /// Creates or overwrites the .lnk at lnk; any COM or IO error is ignored, so a shortcut
        /// that fails to save is silent.
        /// </summary>
        static void Shortcut(string lnk, string target, string workDir)
        {
            try
            {
                var link = (IShellLinkW)new ShellLink();
                link.SetPath(target);
                link.SetWorkingDirectory(workDir);
                link.SetIconLocation(target, 0);
                link.SetDescription(Config.AppName);
                ((IPersistFile)link).Save(lnk, true);
                // Releases the COM object at once rather than at finalization; skipped if Save
                // throws.
                Marshal.FinalReleaseComObject(link);
            }
            catch { }
        }

        // Runs after this exe has exited: deletes the whole RiftLine folder, including
        // whatever game files were left in it.
        public static void Cleanup(string dir)
        {
            // Returns without deleting for paths under 7 characters, such as C:\ (3), or for
            // folders that lack the launcher exe.
            if (dir.Length < 7 || !File.Exists(Path.Combine(dir, Config.LauncherExe))) return;
            // Up to 20 tries 500 ms apart, about 10 seconds, while the uninstalling process
            // releases its files; after that the folder is left in place.
            for (int i = 0; i < 20; i++)
            {
                try { Directory.Delete(dir, true); break; }
                catch { Thread.Sleep(500); }
            }
        }

        public static void Uninstall()
        {
            var dir = InstalledDir();
            if (dir == null)
            {
                MessageBox.Show("RiftLine isn't installed.", Config.AppName);
                return;
            }
            var ok = MessageBox.Show($"Uninstall {Config.AppName} and delete {dir}?",
                $"Uninstall {Config.AppName}", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;

            // Two names times two folders gives four paths; File.Delete does not throw for a
            // missing file.
            foreach (var lnk in new[] { "Gantry.lnk", Config.AppName + ".lnk" }.SelectMany(n => new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), n),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), n) }))
                try { File.Delete(lnk); } catch { }

            // Passing false means keys that are already gone are ignored.
            Registry.CurrentUser.DeleteSubKeyTree(Config.UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Config.RegKey, false);

            // The length check matches the guard in Cleanup.
            if (Directory.Exists(dir) && dir.Length > 6)
            {
                // The folder cannot be removed while this exe runs from it, so a temp copy is
                // started with /cleanup and retries the delete in Cleanup.
                var temp = Path.Combine(Path.GetTempPath(), "RiftLineUninstall.exe");
                try
                {
                    File.Copy(SelfPath, temp, true);
                    Process.Start(new ProcessStartInfo(temp, $"/cleanup \"{dir}\"") { UseShellExecute = false });
                }
                catch { }
            }
            MessageBox.Show($"{Config.AppName} was uninstalled.", Config.AppName);
        }

        /// <summary>
        /// COM calls these methods by vtable slot, so every method must stay declared in the
        /// interface's native order, used or not.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder f, int c, IntPtr fd, int fl);
            void GetIDList(out IntPtr p); void SetIDList(IntPtr p);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder n, int c);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string n);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder d, int c);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string d);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder a, int c);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string a);
            void GetHotkey(out short k); void SetHotkey(short k);
            void GetShowCmd(out int s); void SetShowCmd(int s);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder p, int c, out int i);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string p, int i);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string p, int r);
            void Resolve(IntPtr h, int f);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string f);
        }
    }
}
