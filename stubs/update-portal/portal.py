#!/usr/bin/env python3
"""Stand-in, not the maker's update portal: a small HTTP server on 127.0.0.1 that offers the
newest installer in a folder, in the shape GatewayUpdate.ParseOffer accepts.

  GET /api/update/rdgateway  the offer (platform, version, file, url, size, sha256) for the
                             newest NAME-VERSION-x64.exe in the folder, or 404 when there is none
  GET /download/FILE         that file's bytes

Usage: python3 portal.py FOLDER [PORT]   (port 8765 by default)
"""
import hashlib, http.server, json, os, re, sys

INSTALLER = re.compile(r"^.+-(\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5})-x64\.exe$")


def newest(folder):
    found = []
    for name in os.listdir(folder):
        m = INSTALLER.match(name)
        if m and os.path.isfile(os.path.join(folder, name)):
            found.append((tuple(int(p) for p in m.group(1).split(".")), m.group(1), name))
    return max(found) if found else None


def offer(folder):
    best = newest(folder)
    if best is None:
        return None
    _, version, name = best
    with open(os.path.join(folder, name), "rb") as f:
        data = f.read()
    return {"platform": "rdgateway", "version": version, "file": name, "url": "/download/" + name,
            "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}


class Portal(http.server.BaseHTTPRequestHandler):
    folder = "."

    def send(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/api/update/rdgateway":
            o = offer(self.folder)
            if o is None:
                return self.send(404, b"No update published.", "text/plain")
            return self.send(200, json.dumps(o).encode(), "application/json")
        m = re.match(r"^/download/([^/\\]+)$", self.path)
        path = os.path.join(self.folder, m.group(1)) if m else None
        if path and INSTALLER.match(m.group(1)) and os.path.isfile(path):
            with open(path, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        self.send(404, b"Not found.", "text/plain")

    def log_message(self, format, *args):
        sys.stderr.write("portal: " + format % args + "\n")


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    Portal.folder = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
    server = http.server.HTTPServer(("127.0.0.1", port), Portal)
    print("Update portal on http://127.0.0.1:%d serving %s" % (port, Portal.folder), flush=True)
    server.serve_forever()
