#!/usr/bin/env python3
"""Stands in for the EvriTix office server, as the desktop app and its updater reach it: HTTPS on
127.0.0.1 with the certificate that setup-cert.sh makes and trusts (--untrusted: one never trusted).

  python3 server.py [--port 8443] [--dir /tmp/evritix-server] [--untrusted]

GET /api/bubble/app      version and sig from settings.json; sha256 and size of the installer
GET /bubble/download     the installer file
GET any other path       a plain page named after its path (the bubble page, app windows)
POST /api/bubble/update-report, keep-report, updater-ping: each body is appended as a JSON line to
DIR/received/<endpoint>.jsonl and logged to stderr. DIR/settings.json is read on every request."""
import argparse, hashlib, html, json, os, ssl, subprocess, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CERT_DIR = "/etc/evritix-server"
DEFAULTS = {"version": "4.5.0", "sig": "", "installer": "EvriTix-App-Setup.exe",
            "keep": {"reopen": True, "at": ""}, "updateNow": 0}


def settings(state):
    path = os.path.join(state, "settings.json")
    if not os.path.exists(path):
        with open(path, "w") as f:
            json.dump(DEFAULTS, f, indent=2)
    with open(path) as f:
        s = dict(DEFAULTS, **json.load(f))
    s["installer"] = os.path.join(state, s["installer"])   # relative names are in the state dir
    if s["installer"] == os.path.join(state, DEFAULTS["installer"]) and not os.path.exists(s["installer"]):
        with open(s["installer"], "wb") as f:
            f.write(b"MZ stand-in EvriTix app installer\n")
    return s


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def json(self, obj, code=200):
        self.send(code, json.dumps(obj).encode(), "application/json")

    def do_GET(self):
        path = self.path.split("?")[0]
        s = settings(self.server.state)
        if path in ("/api/bubble/app", "/bubble/download"):
            try:
                with open(s["installer"], "rb") as f:
                    data = f.read()
            except OSError:
                data = None   # no installer: the app's check then says the server has none
        if path == "/api/bubble/app":
            self.json({"version": s["version"], "sig": s["sig"], "size": len(data or b""),
                       "sha256": hashlib.sha256(data).hexdigest() if data is not None else ""})
        elif path == "/bubble/download":
            if data is None:
                self.send(404, b"no installer", "text/plain")
            else:
                self.send(200, data, "application/octet-stream")
        else:
            p = html.escape(path)
            page = f"<!doctype html><html><head><title>{p}</title></head><body><h1>{p}</h1></body></html>"
            self.send(200, page.encode(), "text/html; charset=utf-8")

    def do_POST(self):
        path = self.path.split("?")[0]
        name = path.rsplit("/", 1)[-1]
        if path not in ("/api/bubble/update-report", "/api/bubble/keep-report", "/api/bubble/updater-ping"):
            return self.send(404, b"not found", "text/plain")
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        try:
            body = json.loads(raw)
        except ValueError:
            body = raw   # recorded as text, so a bad body is still seen
        line = json.dumps({"at": time.strftime("%Y-%m-%dT%H:%M:%S"), "body": body})
        os.makedirs(os.path.join(self.server.state, "received"), exist_ok=True)
        with open(os.path.join(self.server.state, "received", name + ".jsonl"), "a") as f:
            f.write(line + "\n")
        sys.stderr.write(f"{name}: {line}\n")
        s = settings(self.server.state)
        if name == "keep-report":
            closes = body.get("closes") if isinstance(body, dict) else None
            ids = [c["id"] for c in closes or [] if isinstance(c, dict) and "id" in c]
            self.json({"keep": s["keep"], "ack": ids})
        elif name == "updater-ping":
            self.json({"updateNow": s["updateNow"]})
        else:
            self.json({"ok": True})


def untrusted_cert(state):
    # A second self-signed certificate that no setup ever installs, for the certificate error paths.
    crt, key = os.path.join(state, "untrusted.crt"), os.path.join(state, "untrusted.key")
    if not os.path.exists(crt):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
                        "-keyout", key, "-out", crt], check=True, capture_output=True)
    return crt, key


def main():
    a = argparse.ArgumentParser(description="EvriTix office server stand-in")
    a.add_argument("--port", type=int, default=8443)
    a.add_argument("--dir", default="/tmp/evritix-server", help="state: settings.json, installer, received/")
    a.add_argument("--untrusted", action="store_true", help="serve a certificate nobody trusts")
    o = a.parse_args()
    os.makedirs(o.dir, exist_ok=True)
    settings(o.dir)
    crt, key = untrusted_cert(o.dir) if o.untrusted else (CERT_DIR + "/server.crt", CERT_DIR + "/server.key")
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(crt, key)
    srv = ThreadingHTTPServer(("127.0.0.1", o.port), Handler)
    srv.state = os.path.abspath(o.dir)
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
    print(f"serving https://localhost:{srv.server_address[1]} state {srv.state}", flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
