#!/usr/bin/env python3
"""Stand-in for DorviVex's web services (update file, usage statistics, support chat), on 127.0.0.1.

GET  /version.json   the update control file, built from --version (the version the stand-in offers)
POST /stats          a usage report (JSON); kept in --log, one per line, answered 200
POST /support?api=1  a support message (JSON: session, message, lang, diag); kept in --log, answered
                     {"reply": ...} acknowledging what arrived

Point the program at it with AccueilSettings' VersionUrl/SupportUrl and DORVIVEX_USAGE_URL.
Usage: services.py --port N [--version 9.9.9] [--log FILE]
"""
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None

class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.split("?")[0] != "/version.json":
            return self.reply(404, {"error": "not found"})
        v = args.version
        self.reply(200, {"version": v, "date": "2026-12-18", "url_linux": f"https://example.invalid/dorvivex-{v}.deb",
                         "url_mac": f"https://example.invalid/dorvivex-{v}.dmg", "notes_en": f"Version {v}"})

    def do_POST(self):
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            msg = json.loads(data or b"{}")
        except ValueError:
            return self.reply(400, {"error": "bad json"})
        path = self.path.split("?")[0]
        if path not in ("/stats", "/support"):
            return self.reply(404, {"error": "not found"})
        if args.log:
            with open(args.log, "a", encoding="utf-8") as f:
                f.write(json.dumps({"path": path, "body": msg}) + "\n")
        if path == "/stats":
            return self.reply(200, {"ok": True})
        text = str(msg.get("message", ""))
        self.reply(200, {"reply": f"Message reçu ({len(text)} caractères, session {msg.get('session', '?')})."})

    def log_message(self, *a):
        pass

if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--version", default="9.9.9")
    p.add_argument("--log")
    args = p.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
