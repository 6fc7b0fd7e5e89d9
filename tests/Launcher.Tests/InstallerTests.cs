/*
 * Tests of Installer against the current user's registry and against folders under Stub.Root. They
 * share the "stub" collection fixture with PatcherTests, so they do not run in parallel with those
 * tests, which also change the static Config.BaseUrl. Tests that write registry keys remove both
 * keys in finally blocks. Self-update tests serve a version-5 launcher and afterwards move the
 * build's own exe back from its .old copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Gantry
{
    [Collection("stub")]
    public class InstallerTests
    {
        readonly Stub stub;

        public InstallerTests(Stub stub) { this.stub = stub; }

        /// <summary>
        /// With false, DeleteSubKeyTree does not throw for a missing key, so cleanup works even
        /// when a test failed before the keys were written.
        /// </summary>
        static void ForgetInstall()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Config.UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Config.RegKey, false);
        }

        [Fact]
        public void InstallCopiesExeAndRegisters()
        {
            var dir = stub.Dir("install");
            try
            {
                Installer.Install(dir);
                Assert.True(File.Exists(Path.Combine(dir, Config.LauncherExe)));
                // The folder must round-trip through the registry.
                Assert.Equal(dir, Installer.InstalledDir());
                // The path is quoted so that a folder with spaces still parses, and /uninstall is
                // appended.
                using (var key = Registry.CurrentUser.OpenSubKey(Config.UninstallKey))
                    Assert.Equal($"\"{Path.Combine(dir, Config.LauncherExe)}\" /uninstall", key.GetValue("UninstallString"));
            }
            finally { ForgetInstall(); }
        }

        [Fact]
        public void MigrateRenamesUninstallEntry()
        {
            try
            {
                // Seeds the state of an earlier install whose uninstall entry still reads
                // "Gantry".
                using (var key = Registry.CurrentUser.CreateSubKey(Config.RegKey))
                    key.SetValue("InstallDir", stub.Dir("migrate"));
                using (var key = Registry.CurrentUser.CreateSubKey(Config.UninstallKey))
                    key.SetValue("DisplayName", "Gantry");
                Installer.MigrateFromGantry();
                using (var key = Registry.CurrentUser.OpenSubKey(Config.UninstallKey))
                    Assert.Equal(Config.AppName, key.GetValue("DisplayName"));
            }
            finally { ForgetInstall(); }
        }

        [Fact]
        public void CleanupDeletesOnlyLauncherFolder()
        {
            // A folder that holds the launcher exe must be removed, while a folder with only the
            // game exe must survive Cleanup.
            var installed = stub.Dir("cleanup-installed");
            File.WriteAllText(Path.Combine(installed, Config.LauncherExe), "");
            File.WriteAllText(Path.Combine(installed, "RiftLine.exe"), "");
            var other = stub.Dir("cleanup-other");
            File.WriteAllText(Path.Combine(other, "RiftLine.exe"), "");
            Installer.Cleanup(installed);
            Installer.Cleanup(other);
            Assert.False(Directory.Exists(installed));
            Assert.True(File.Exists(Path.Combine(other, "RiftLine.exe")));
        }

        // Serves a launcher of version 5 and points BaseUrl at it.
        string ServeLauncher5()
        {
            // A fresh folder per call keeps two served launchers from overwriting each other.
            var file = Path.Combine(stub.Dir("launcher-" + Guid.NewGuid().ToString("N")), Config.LauncherExe);
            File.WriteAllText(file, "launcher 5");
            // The test expecting true shows that 5 is above Config.LauncherVersion, which
            // UpdateSelf requires before it does anything.
            Config.BaseUrl = stub.Serve("1.0", new Dictionary<string, string> { ["RiftLine.exe"] = "game" }, $"--launcher \"{file}\" 5");
            return file;
        }

        // Puts the build output back as it was.
        static void RestoreSelf()
        {
            var self = Installer.SelfPath;
            // UpdateSelf leaves the original exe as .old, so this puts it back; with no .old,
            // nothing was swapped.
            if (File.Exists(self + ".old")) { File.Delete(self); File.Move(self + ".old", self); }
        }

        [Fact]
        public void UpdateSelfSwapsInNewerLauncher()
        {
            ServeLauncher5();
            var self = Installer.SelfPath;
            var before = File.ReadAllBytes(self);
            try
            {
                Assert.True(Installer.UpdateSelf(new Patcher().FetchManifest()));
                Assert.Equal("launcher 5", File.ReadAllText(self));
                // The running build must be kept byte for byte as .old.
                Assert.Equal(before, File.ReadAllBytes(self + ".old"));
            }
            finally { RestoreSelf(); }
        }

        [Fact]
        public void UpdateSelfRefusesWrongHash()
        {
            // The file is altered after being served, so the downloaded bytes no longer match the
            // manifest's launcher hash.
            File.AppendAllText(ServeLauncher5(), "changed after the manifest");
            var self = Installer.SelfPath;
            var before = File.ReadAllBytes(self);
            try
            {
                Assert.Contains("checksum", Assert.Throws<IOException>(() => Installer.UpdateSelf(new Patcher().FetchManifest())).Message);
                // A refused update must leave the current exe untouched and delete the .new
                // download.
                Assert.Equal(before, File.ReadAllBytes(self));
                Assert.False(File.Exists(self + ".new"));
            }
            finally { RestoreSelf(); }
        }
    }
}
