#!/usr/bin/env python3
"""Stand-in for the ZenbeRex update server (https://updates.example/zenberex/updates/).

Writes manifest.json into FOLDER for the files there, with their real MD5s, and
serves FOLDER over HTTP on 127.0.0.1:PORT. With --zip the files go into
update.zip instead, and the manifest names it as download_url.

    python3 stubs/update-server/server.py FOLDER --version 1.0.1 --notes "..." [--port 8080] [--zip]
"""
import argparse, functools, hashlib, http.server, json, os, urllib.parse, zipfile

parser = argparse.ArgumentParser()
parser.add_argument("folder")
parser.add_argument("--version", required=True)
parser.add_argument("--notes", default="")
parser.add_argument("--port", type=int, default=8080)
parser.add_argument("--zip", action="store_true")
args = parser.parse_args()

base = f"http://127.0.0.1:{args.port}/"
names = sorted(os.path.relpath(os.path.join(d, f), args.folder).replace(os.sep, "/")
               for d, _, fs in os.walk(args.folder) for f in fs)
names = [n for n in names if n not in ("manifest.json", "update.zip")]
manifest = {"version": args.version, "release_notes": args.notes, "force_update": False}
if args.zip:
    with zipfile.ZipFile(os.path.join(args.folder, "update.zip"), "w") as z:
        for n in names:
            z.write(os.path.join(args.folder, n), n)
    manifest["download_url"] = base + "update.zip"
else:
    manifest["files"] = []
    for n in names:
        with open(os.path.join(args.folder, n), "rb") as f:
            md5 = hashlib.md5(f.read()).hexdigest()
        manifest["files"].append({"path": n, "hash": md5, "url": base + urllib.parse.quote(n)})
with open(os.path.join(args.folder, "manifest.json"), "w", encoding="utf-8") as f:
    json.dump(manifest, f, ensure_ascii=False, indent=2)

print(f"ZENBEREX_MANIFEST_URL={base}manifest.json", flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.folder)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()
