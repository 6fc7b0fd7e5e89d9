/*
 * Holds the launcher's fixed names and registry paths, a download base URL that the GANTRY_URL
 * environment variable can override, and a fallback URL used after a failed manifest fetch.
 */
using System;
using System.IO;

namespace Gantry
{
    static class Config
    {
        public static readonly string FallbackUrl = Environment.GetEnvironmentVariable("GANTRY_URL") ?? "https://203.0.113.10/download/";
        public const int LauncherVersion = 4;
        public const string AppName      = "RiftLine";
        public const string LauncherExe  = "Gantry Launcher.exe";
        public const string RegKey       = @"Software\Gantry";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Gantry";

        /// <summary>
        /// Not readonly because Patcher.FetchManifest switches it to FallbackUrl when the first
        /// manifest request fails, and later downloads keep the new value.
        /// </summary>
        public static string BaseUrl = Environment.GetEnvironmentVariable("GANTRY_URL") ?? "https://downloads.example/download/";

        /// <summary>
        /// Root of the drive holding the Windows folder plus RiftLine Games\RiftLine, e.g.
        /// C:\RiftLine Games\RiftLine.
        /// </summary>
        public static readonly string DefaultDir = Path.Combine(
            Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + Path.DirectorySeparatorChar),
            "RiftLine Games", "RiftLine");
    }
}
