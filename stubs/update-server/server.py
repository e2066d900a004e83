#!/usr/bin/env python3
"""Stand-in for the ZenbeRex update server (https://updates.example/zenberex/updates/).

Writes manifest.json into FOLDER for the files there, with their real MD5s, and
serves FOLDER over HTTP on 127.0.0.1:PORT. With --zip the files go into
update.zip instead, and the manifest names it as download_url.

    python3 stubs/update-server/server.py FOLDER --version 1.0.1 --notes "..." [--port 8080] [--zip]
"""
import argparse, functools, hashlib, http.server, json, os, urllib.parse, zipfile

p = argparse.ArgumentParser()
p.add_argument("folder")
p.add_argument("--version", required=True)
p.add_argument("--notes", default="")
p.add_argument("--port", type=int, default=8080)
p.add_argument("--zip", action="store_true")
a = p.parse_args()

base = f"http://127.0.0.1:{a.port}/"
names = sorted(os.path.relpath(os.path.join(d, f), a.folder).replace(os.sep, "/")
               for d, _, fs in os.walk(a.folder) for f in fs)
names = [n for n in names if n not in ("manifest.json", "update.zip")]
manifest = {"version": a.version, "release_notes": a.notes, "force_update": False}
if a.zip:
    with zipfile.ZipFile(os.path.join(a.folder, "update.zip"), "w") as z:
        for n in names:
            z.write(os.path.join(a.folder, n), n)
    manifest["download_url"] = base + "update.zip"
else:
    manifest["files"] = []
    for n in names:
        with open(os.path.join(a.folder, n), "rb") as f:
            md5 = hashlib.md5(f.read()).hexdigest()
        manifest["files"].append({"path": n, "hash": md5, "url": base + urllib.parse.quote(n)})
with open(os.path.join(a.folder, "manifest.json"), "w", encoding="utf-8") as f:
    json.dump(manifest, f, ensure_ascii=False, indent=2)

print(f"ZENBEREX_MANIFEST_URL={base}manifest.json", flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=a.folder)
http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler).serve_forever()
