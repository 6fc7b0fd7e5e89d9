/*
 * Tests of Patcher against the stub's Python server. They cover syncing a folder across two
 * versions, falling back when BaseUrl fails, rejecting a path that leaves the folder, and refusing
 * files whose hash never matches. Config.BaseUrl is static, so each test that needs a server sets
 * it first.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Gantry
{
    [Collection("stub")]
    public class PatcherTests
    {
        readonly Stub stub;
        readonly CancellationToken none = CancellationToken.None;

        public PatcherTests(Stub stub) { this.stub = stub; }

        [Fact]
        public void BringsFolderUpToDate()
        {
            var dir = stub.Dir("sync");
            // Wrong contents force a redownload of a file that already exists.
            File.WriteAllText(Path.Combine(dir, "RiftLine.exe"), "gamX");
            var p = new Patcher { Dir = dir };
            Config.BaseUrl = stub.Url;
            p.FetchManifest();
            p.Download(p.Needed(none), none);
            Assert.Equal("game", File.ReadAllText(Path.Combine(dir, "RiftLine.exe")));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "data", "a.txt")));
            // After a full sync nothing is left to fetch.
            Assert.Empty(p.Needed(none));
            Assert.Equal("1.0", p.InstalledVersion());

            // Version 2.0 no longer lists data/a.txt, and the asserts below expect Download to
            // delete it.
            Config.BaseUrl = stub.Serve("2.0", new Dictionary<string, string> { ["RiftLine.exe"] = "game" });
            p.FetchManifest();
            p.Download(p.Needed(none), none);
            Assert.False(File.Exists(Path.Combine(dir, "data", "a.txt")));
            Assert.Equal("2.0", p.InstalledVersion());
        }

        [Fact]
        public void FallsBackWhenBaseUrlIsDown()
        {
            // Port 1 makes the request fail; the asserts expect the manifest from the fallback and
            // BaseUrl left pointing at FallbackUrl.
            Config.BaseUrl = "http://127.0.0.1:1/download/";
            Assert.Equal("1.0", new Patcher().FetchManifest().version);
            Assert.Equal(Config.FallbackUrl, Config.BaseUrl);
        }

        [Fact]
        public void RefusesPathOutsideFolder()
        {
            // Only a hand-built manifest is needed, because the path check happens in Needed.
            var p = new Patcher { Dir = stub.Dir("bad"), Remote = new Manifest {
                files = new List<ManifestFile> { new ManifestFile { p = "../evil.txt" } } } };
            Assert.Contains("bad path", Assert.Throws<IOException>(() => p.Needed(none)).Message);
        }

        [Fact]
        public void RefusesFileWhoseChecksumStaysWrong()
        {
            var dir = stub.Dir("checksum");
            var p = new Patcher { Dir = dir };
            Config.BaseUrl = stub.Url;
            p.FetchManifest();
            // Every expected hash is overwritten, so no download can pass verification.
            p.Remote.files.ForEach(f => f.h = new string('0', 64));
            var e = Assert.Throws<IOException>(() => p.Download(p.Needed(none), none));
            Assert.Contains("checksum mismatch", e.Message);
            // The failed download must leave nothing in the folder.
            Assert.False(File.Exists(Path.Combine(dir, "RiftLine.exe")));
        }
    }
}
