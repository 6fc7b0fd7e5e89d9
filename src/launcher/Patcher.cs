/*
 * Brings a game folder in line with a remote manifest: FetchManifest loads manifest.json into
 * Remote, Needed checks each listed file on disk by size and SHA-256, and Download fetches the
 * mismatches. A state.json under .gantry in the folder caches each file's hash with the size and
 * timestamp it was taken at, plus the last installed version. Dir and Remote must be set before
 * Needed or Download run, and progress goes out through Report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace Gantry
{
    class Patcher
    {
        /// <summary>
        /// The 64 MB limit lets large manifests deserialize; the serializer's default limit is
        /// lower.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        // Hash cache so version checks stay fast.
        class State
        {
            public string version;
            /// <summary>
            /// Keyed by manifest path; each value is size|ticks|hash.
            /// </summary>
            public Dictionary<string, string> hashes = new Dictionary<string, string>();
        }

        public string Dir;
        public Manifest Remote;

        string StatePath => Path.Combine(Dir, ".gantry", "state.json");

        public Manifest FetchManifest()
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                string s;
                // The tick-count query string and no-cache header keep caches from serving an old
                // manifest; on a WebException the fallback URL is tried once unless already in
                // use, and a second failure propagates.
                try { s = wc.DownloadString(Config.BaseUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks); }
                catch (WebException) when (Config.BaseUrl != Config.FallbackUrl)
                {
                    Config.BaseUrl = Config.FallbackUrl;
                    s = wc.DownloadString(Config.BaseUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks);
                }
                Remote = Json.Deserialize<Manifest>(s);
            }
            return Remote;
        }

        State Load()
        {
            // A missing, unreadable or corrupt state file yields an empty State, which makes every
            // file be rehashed.
            try { if (File.Exists(StatePath)) return Json.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State(); }
            catch { }
            return new State();
        }

        void Save(State s)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, Json.Serialize(s));
        }

        internal static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // Files on disk that don't match the manifest. Cached hashes are trusted only while the
        // file's size and timestamp match what was hashed.
        public List<ManifestFile> Needed(CancellationToken ct)
        {
            var state = Load();
            var need = new List<ManifestFile>();
            int i = 0;
            foreach (var f in Remote.files)
            {
                ct.ThrowIfCancellationRequested();
                // Progress is the share of entries already checked, e.g. 50 of 200 reports 0.25.
                Report("Verifying files", Remote.files.Count == 0 ? 1 : (double)i++ / Remote.files.Count);
                var dest = Local(f.p);
                if (!File.Exists(dest)) { need.Add(f); continue; }
                var fi = new FileInfo(dest);
                // A size mismatch marks the file without hashing it.
                if (fi.Length != f.s) { need.Add(f); continue; }
                // E.g. 1048576|<ticks>|; the cache is reused only when its entry starts with this,
                // so any size or write-time change forces a rehash.
                var stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|";
                string hash;
                if (!state.hashes.TryGetValue(f.p, out var cached) || !cached.StartsWith(stamp))
                {
                    hash = Sha256(dest);
                    state.hashes[f.p] = stamp + hash;
                }
                else hash = cached.Substring(stamp.Length);
                if (hash != f.h) need.Add(f);
            }
            // Saves refreshed hashes even when nothing is needed so the next check is fast; a
            // cancellation skips the save.
            Save(state);
            return need;
        }

        string Local(string p)
        {
            // Manifest paths use '/', converted to the local separator; the result must stay
            // inside Dir, so an entry like ../x throws IOException.
            var full = Path.GetFullPath(Path.Combine(Dir, p.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("bad path in manifest: " + p);
            return full;
        }

        /// <summary>
        /// Receives a status text and a progress fraction; the default does nothing.
        /// </summary>
        public Action<string, double> Report = (s, p) => { };

        public void Download(List<ManifestFile> need, CancellationToken ct)
        {
            // Progress is measured in bytes across all needed files, using the manifest sizes.
            long total = need.Sum(f => f.s);
            long done = 0;
            var timer = Stopwatch.StartNew();
            var state = Load();

            foreach (var f in need)
            {
                ct.ThrowIfCancellationRequested();
                var dest = Local(f.p);
                // Data goes to a .part file that replaces dest only after its hash matches, so a
                // partial download does not sit under the real name.
                var part = dest + ".part";
                Directory.CreateDirectory(Path.GetDirectoryName(dest));

                // Base + game/<version>/ + each path segment escaped on its own, so the slashes
                // between segments survive.
                var url = Config.BaseUrl + "game/" + Uri.EscapeDataString(Remote.version) + "/" +
                          string.Join("/", f.p.Split('/').Select(Uri.EscapeDataString));

                // Up to 4 attempts with pauses of 1.5, 3 and 4.5 seconds; the fourth failure
                // propagates, and cancellation is rethrown at once.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                        req.Timeout = 30000;
                        req.ReadWriteTimeout = 30000;
                        // Kept so a checksum mismatch can roll progress back to where this file
                        // started.
                        long startedAt = done;
                        using (var resp = req.GetResponse())
                        using (var rs = resp.GetResponseStream())
                        using (var ws = File.Create(part))
                        using (var sha = SHA256.Create())
                        {
                            var buf = new byte[65536];
                            int n;
                            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                ws.Write(buf, 0, n);
                                // Hashing while writing avoids reading the file a second time.
                                sha.TransformBlock(buf, 0, n, null, 0);
                                done += n;
                                // Average speed over the whole run with at least 0.5 s elapsed,
                                // e.g. 200 MB after 10 s is 20 MB/s, and 800 MB left gives 40 s.
                                var speed = done / Math.Max(0.5, timer.Elapsed.TotalSeconds);
                                var eta = (total - done) / Math.Max(1, speed);
                                Report($"Downloading  {done/1e9:0.0} / {total/1e9:0.0} GB  ·  {speed/1e6:0.0} MB/s  ·  {Eta(eta)}",
                                       total == 0 ? 1 : (double)done / total);
                            }
                            sha.TransformFinalBlock(buf, 0, 0);
                            var got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                            if (got != f.h) { done = startedAt; throw new IOException("checksum mismatch on " + f.p); }
                        }
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(part, dest);
                        var fi = new FileInfo(dest);
                        // Records the stamp for the freshly written file so Needed won't rehash
                        // it.
                        state.hashes[f.p] = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + f.h;
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch when (attempt < 4) { Thread.Sleep(1500 * attempt); }
                }
            }

            // Drop entries and files the manifest no longer lists.
            var keep = new HashSet<string>(Remote.files.Select(f => f.p), StringComparer.OrdinalIgnoreCase);
            // Keys are copied first because entries are removed inside the loop; only paths that
            // have a cached hash are deleted.
            foreach (var p in state.hashes.Keys.ToList())
                if (!keep.Contains(p))
                {
                    try { File.Delete(Local(p)); } catch { }
                    state.hashes.Remove(p);
                }
            // Reached only when every needed file succeeded, since any failure throws before here.
            state.version = Remote.version;
            Save(state);
        }

        /// <summary>
        /// E.g. 3725 s gives 1h 02m left, and 125 s gives 2m 05s left.
        /// </summary>
        static string Eta(double s)
        {
            if (s > 3600) return $"{Math.Floor(s/3600):0}h {(s%3600)/60:00}m left";
            if (s > 60) return $"{Math.Floor(s/60):0}m {s%60:00}s left";
            return $"{s:0}s left";
        }

        /// <summary>
        /// Null until a Download has saved a version.
        /// </summary>
        public string InstalledVersion() => Load().version;
    }
}
