/*
 * A shared xUnit fixture for the "stub" collection. It creates a unique temp Root, starts one
 * Python server per Serve call and publishes the first server's URL through GANTRY_URL. On dispose
 * it kills every server and deletes Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Gantry
{
    // Runs stubs/serve.py; everything it and the tests write stays under Root.
    public class Stub : IDisposable
    {
        /// <summary>
        /// The Guid keeps concurrent or leftover runs from sharing a folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "gantry-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly List<Process> servers = new List<Process>();

        public Stub()
        {
            Directory.CreateDirectory(Root);
            // The default tree is version 1.0 with a top-level exe and one nested file.
            Url = Serve("1.0", new Dictionary<string, string> { ["RiftLine.exe"] = "game", ["data/a.txt"] = "alpha" });
            // Config reads it on first use, which comes after this.
            Environment.SetEnvironmentVariable("GANTRY_URL", Url);
        }

        /// <summary>
        /// CreateDirectory does nothing for an existing folder, so repeated names return the same
        /// folder.
        /// </summary>
        public string Dir(string name)
        {
            var d = Path.Combine(Root, name);
            Directory.CreateDirectory(d);
            return d;
        }

        public string Serve(string version, Dictionary<string, string> files, string extra = "")
        {
            var game = Dir("game-" + Guid.NewGuid().ToString("N"));
            foreach (var f in files)
            {
                var p = Path.Combine(game, f.Key);
                // Creates the subfolders needed by keys such as "data/a.txt".
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, f.Value);
            }
            var serve = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(serve, "stubs", "serve.py"))) serve = Path.GetDirectoryName(serve);
            var psi = new ProcessStartInfo("python3", $"\"{Path.Combine(serve, "stubs", "serve.py")}\" \"{game}\" {version} RiftLine.exe --port 0 {extra}")
                { UseShellExecute = false, RedirectStandardOutput = true };
            // Points the server's temp files into Root, so Dispose removes them.
            psi.EnvironmentVariables["TMPDIR"] = Root;
            var proc = Process.Start(psi);
            servers.Add(proc);
            // The server's first stdout line is read and its GANTRY_URL= prefix stripped; this
            // blocks until that line arrives.
            return proc.StandardOutput.ReadLine().Substring("GANTRY_URL=".Length);
        }

        public void Dispose()
        {
            // Servers are stopped first, so no process still holds files under Root when it is
            // deleted.
            foreach (var p in servers) { p.Kill(); p.WaitForExit(); }
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<Stub> { }
}
