#!/usr/bin/env python3
"""Stand-in for a standalone DorviVex Player's HTTP API (what PlayerExport.SendAsync talks to), on
127.0.0.1 only: PUT /api/clip?f=NAME&pin=PIN stores the clip in CLIP_DIR; GET /api/config gives
player.ini; PUT /api/config?pin=PIN replaces it; POST /api/cmd?c=play:CLIP&pin=PIN plays a clip
declared in player.ini's [clips] section (404 if it is not). A wrong PIN gets 403. Prints
"CLIP <name> <size>", "CONFIG" and "CMD <command>" (stdout), after a first "LISTEN <port>".
Usage: player.py CLIP_DIR PIN
"""
import os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

clips, pin = sys.argv[1], sys.argv[2]
os.makedirs(clips, exist_ok=True)
ini = {"text": "[player]\nname = test\n\n[clips]\nintro = intro.dms2\n"}

def declared(clip):
    section = ""
    for line in ini["text"].splitlines():
        line = line.strip()
        if line.startswith("["): section = line.lower(); continue
        if section == "[clips]" and "=" in line and line.split("=", 1)[0].strip().lower() == clip.lower():
            return True
    return False

class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, as the program's HTTP client expects
    def log_message(self, *a):
        pass

    def answer(self, code, text=""):
        body = text.encode()
        self.send_response(code); self.send_header("Content-Length", str(len(body))); self.end_headers()
        self.wfile.write(body)

    def parts(self):
        u = urlsplit(self.path)
        return u.path, {k: v[0] for k, v in parse_qs(u.query).items()}

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", "0")))

    def do_GET(self):
        path, q = self.parts()
        if path == "/api/config": return self.answer(200, ini["text"])
        self.answer(404)

    def do_PUT(self):
        path, q = self.parts(); data = self.body()
        if q.get("pin", "") != pin: return self.answer(403, "bad pin")
        if path == "/api/clip" and q.get("f"):
            with open(os.path.join(clips, os.path.basename(q["f"])), "wb") as f: f.write(data)
            print("CLIP %s %d" % (q["f"], len(data)), flush=True); return self.answer(200)
        if path == "/api/config":
            ini["text"] = data.decode("utf-8"); print("CONFIG", flush=True); return self.answer(200)
        self.answer(404)

    def do_POST(self):
        path, q = self.parts(); self.body()
        if q.get("pin", "") != pin: return self.answer(403, "bad pin")
        c = q.get("c", "")
        if path == "/api/cmd" and c.startswith("play:") and declared(c[5:]):
            print("CMD " + c, flush=True); return self.answer(200)
        self.answer(404)

srv = ThreadingHTTPServer(("127.0.0.1", 0), H)
print("LISTEN %d" % srv.server_address[1], flush=True)
srv.serve_forever()
