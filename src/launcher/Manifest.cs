/*
 * Plain data classes that Patcher fills from manifest.json: game version, launcher fields, and
 * each file's relative path, size and hash.
 */
using System.Collections.Generic;

namespace Gantry
{
    class ManifestFile
    {
        public string p;   // path
        public long s;     // size
        public string h;   // sha256
    }

    class Manifest
    {
        public string version;
        public int launcher;
        public string launcherHash;
        public string exe;
        public List<ManifestFile> files;
    }
}
