# Stand-in for RiftLine's download server: publishes a game folder as manifest.json and game files on 127.0.0.1.
import argparse, functools, hashlib, http.server, json, os, shutil, signal, sys, tempfile


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(65536), b""):
            h.update(block)
    return h.hexdigest()


a = argparse.ArgumentParser(description="Serve GAMEDIR as version VERSION of RiftLine, whose game exe is EXE.")
a.add_argument("gamedir")
a.add_argument("version")
a.add_argument("exe")
a.add_argument("--port", type=int, default=8000, help="0 picks a free port")
a.add_argument("--launcher", nargs=2, metavar=("FILE", "NUMBER"), help="publish FILE as launcher version NUMBER")
args = a.parse_args()

root = tempfile.mkdtemp()
down = os.path.join(root, "download")
game = os.path.join(down, "game", args.version)
shutil.copytree(args.gamedir, game)
files = []
for d, dirs, names in os.walk(game):
    dirs.sort()
    for n in sorted(names):
        full = os.path.join(d, n)
        files.append({"p": os.path.relpath(full, game).replace(os.sep, "/"), "s": os.path.getsize(full), "h": sha256(full)})
manifest = {"version": args.version, "exe": args.exe, "launcher": 0, "launcherHash": "", "files": files}
if args.launcher:
    # A link, not a copy: a FILE changed after this point no longer matches launcherHash.
    os.symlink(os.path.abspath(args.launcher[0]), os.path.join(down, "Gantry Launcher.exe"))
    manifest["launcher"] = int(args.launcher[1])
    manifest["launcherHash"] = sha256(args.launcher[0])
with open(os.path.join(down, "manifest.json"), "w") as f:
    json.dump(manifest, f, indent=1)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
signal.signal(signal.SIGTERM, lambda *_: sys.exit())
print(f"GANTRY_URL=http://127.0.0.1:{server.server_port}/download/", flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
finally:
    shutil.rmtree(root)
