#!/usr/bin/env python3
"""Stand-in for the AC2:Unreal update server (updates.example and dratevo.com).
Clients reach it as their https proxy: it tunnels CONNECT to those two hosts into TLS
with the given certificate and serves the release feed and the newest installer
from a folder. Usage: update-server.py PORT CERT KEY FOLDER"""
import hashlib, http.server, json, os, re, ssl, sys

port, cert, key, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)


def newest():
    found = [(tuple(map(int, m.group(1).split("."))), m.group(1), name) for name in os.listdir(folder)
             for m in [re.fullmatch(r"AC2-Unreal-Setup-(\d+\.\d+\.\d+)\.exe", name)] if m]
    _, version, name = max(found)
    return version, os.path.join(folder, name), f"/downloads/ac2/v{version}/{name}"


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        if self.path not in ("updates.example:443", "dratevo.com:443"):
            return self.answer(403, b"")
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def do_GET(self):
        version, path, url_path = newest()
        with open(path, "rb") as f:
            data = f.read()
        if self.path == "/ac2-unreal/release.json":
            self.answer(200, json.dumps({
                "product": "ac2-unreal-windows-x64", "version": version,
                "installer": "https://dratevo.com" + url_path, "bytes": len(data),
                "sha256": hashlib.sha256(data).hexdigest()}).encode())
        elif self.path == url_path:
            self.answer(200, data)
        else:
            self.answer(404, b"")

    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
