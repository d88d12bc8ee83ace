#!/usr/bin/env python3
# Stand-in for the Crit Happens update server, which is outside this project.
# Lays out an update of a folder of game files in a folder of its own (the
# manifest, the file list, each file gzip-compressed and, with --blob-index,
# a blob index), prints the manifest's address and serves it on 127.0.0.1
# until stopped. It can't sign: a release signature can only be made by the
# holder of the release key, so --signature just passes one on.
import argparse, functools, gzip, hashlib, http.server, json, os, tempfile

parser = argparse.ArgumentParser(description="Serves an update of GAME_DIR as version VERSION.")
parser.add_argument("game_dir")
parser.add_argument("version")
parser.add_argument("port", type=int)
parser.add_argument("--signature", default="", help="the release signature, made by the key's holder")
parser.add_argument("--blob-index", action="store_true", help="list the blobs' addresses in blob-index.txt")
args = parser.parse_args()

site = tempfile.mkdtemp(prefix="crit-update-")
root = "http://127.0.0.1:%d/" % args.port
blobs = "pieces" if args.blob_index else "blobs"
os.makedirs(os.path.join(site, "files"))
os.makedirs(os.path.join(site, blobs))
rows, index = [], []
for folder, _, names in sorted(os.walk(args.game_dir)):
    for name in sorted(names):
        with open(os.path.join(folder, name), "rb") as f:
            data = f.read()
        sha = hashlib.sha256(data).hexdigest()
        path = os.path.relpath(os.path.join(folder, name), args.game_dir).replace(os.sep, "/")
        rows.append("%s\t%d\t%s\n" % (sha, len(data), path))
        index.append("%s\t%s%s/%s.gz\n" % (sha, root, blobs, sha))
        with open(os.path.join(site, blobs, sha + ".gz"), "wb") as f:
            f.write(gzip.compress(data))

list_name = "crit-happens-%s.txt" % args.version
manifest = {"version": args.version, "files": list_name, "signature": args.signature}
with open(os.path.join(site, "files", list_name), "w", newline="\n") as f:
    f.write("".join(rows))
if args.blob_index:
    with open(os.path.join(site, "blob-index.txt"), "w", newline="\n") as f:
        f.write("".join(index))
    manifest["blob_index_url"] = root + "blob-index.txt"
with open(os.path.join(site, "manifest.json"), "w") as f:
    json.dump(manifest, f)

print(root + "manifest.json", flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=site)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()
