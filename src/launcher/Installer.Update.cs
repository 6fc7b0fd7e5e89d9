using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace Gantry
{
    static partial class Installer
    {
        // A newer launcher from the manifest replaces this exe; the caller starts it.
        public static bool UpdateSelf(Manifest m)
        {
            if (m.launcher <= Config.LauncherVersion) return false;
            var fresh = SelfPath + ".new";
            using (var wc = new WebClient())
                wc.DownloadFile(Config.BaseUrl + Uri.EscapeDataString(Config.LauncherExe), fresh);
            // Checked before any rename, so a bad download leaves the running exe as it was and no
            // .new file behind.
            if (Patcher.Sha256(fresh) != m.launcherHash)
            {
                File.Delete(fresh);
                throw new IOException("launcher update refused: checksum mismatch");
            }
            // Windows lets a running exe be renamed, not overwritten.
            var old = SelfPath + ".old";
            // File.Move throws if the target exists, so an .old left by an earlier update goes
            // first.
            if (File.Exists(old)) File.Delete(old);
            File.Move(SelfPath, old);
            File.Move(fresh, SelfPath);
            return true;
        }

        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }
    }
}
