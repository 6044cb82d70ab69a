#!/usr/bin/env python3
"""Stand-in for the smart plugs PlugHub drives over HTTP, on 127.0.0.1 only. One server, one kind
per path prefix (a plug's Target is http://127.0.0.1:PORT/<prefix>; Home Assistant's HaUrl is the bare
address):
  /gen1/...  Shelly Gen1: /shelly (no "gen"), /relay/N[?turn=on|off|toggle] -> {"ison":...}
  /gen2/...  Shelly Gen2: /shelly {"gen":2}, /rpc/Switch.Set?id=N&on=true|false, /rpc/Switch.Toggle?id=N,
             /rpc/Switch.GetStatus?id=N -> {"output":...}
  /tasmota/cm?cmnd=PowerN [On|Off|Toggle] -> {"POWERN":"ON"|"OFF"}
  /api/states/<entity>, POST /api/services/homeassistant/turn_on|turn_off|toggle (Home Assistant,
             "Authorization: Bearer TOKEN" or 401)
Each change is printed as "SET <key> on|off" (stdout), after a first "LISTEN <port>".
Usage: plugs.py HA_TOKEN
"""
import json, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

token = sys.argv[1]
relays = {}
out = threading.Lock()   # requests come on several threads: one whole line at a time

def setv(key, cmd):
    on = (not relays.get(key, False)) if cmd == "toggle" else cmd in ("on", "true")
    relays[key] = on
    with out:
        sys.stdout.write("SET %s %s\n" % (key, "on" if on else "off"))
        sys.stdout.flush()
    return on

class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, as the program's HTTP client expects
    def reply(self, obj, code=200):
        body = json.dumps(obj).encode()
        self.send_response(code); self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body))); self.end_headers(); self.wfile.write(body)

    def log_message(self, *a):
        pass

    def ha_ok(self):
        if self.headers.get("Authorization") != "Bearer " + token:
            self.reply({"message": "unauthorized"}, 401); return False
        return True

    def do_GET(self):
        u = urlsplit(self.path); q = {k: v[0] for k, v in parse_qs(u.query).items()}; p = u.path.split("/")
        if u.path == "/gen1/shelly": return self.reply({"type": "SHSW-1", "mac": "0", "fw": "1.14"})
        if u.path == "/gen2/shelly": return self.reply({"gen": 2, "app": "PlugS"})
        if p[1:3] == ["gen1", "relay"] and len(p) == 4:
            key = "gen1/" + p[3]
            on = setv(key, q["turn"]) if "turn" in q else relays.get(key, False)
            return self.reply({"ison": on, "has_timer": False})
        if p[1:3] == ["gen2", "rpc"] and len(p) == 4:
            key = "gen2/" + q.get("id", "0"); was = relays.get(key, False)
            if p[3] == "Switch.Set": setv(key, q.get("on", "false")); return self.reply({"was_on": was})
            if p[3] == "Switch.Toggle": setv(key, "toggle"); return self.reply({"was_on": was})
            if p[3] == "Switch.GetStatus": return self.reply({"id": int(q.get("id", "0")), "output": was})
        if u.path == "/tasmota/cm" and "cmnd" in q:
            word, _, arg = q["cmnd"].partition(" ")
            if word.lower().startswith("power"):
                key = "tasmota/" + word.upper()
                on = setv(key, arg.lower()) if arg else relays.get(key, False)
                return self.reply({word.upper(): "ON" if on else "OFF"})
        if u.path.startswith("/api/states/") and self.ha_ok():
            ent = unquote(u.path[len("/api/states/"):])
            return self.reply({"entity_id": ent, "state": "on" if relays.get("ha/" + ent) else "off"})
        if not u.path.startswith("/api/"): self.reply({"error": "not found"}, 404)

    def do_POST(self):
        u = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")) or 0)
        if u.path.startswith("/api/services/homeassistant/") and self.ha_ok():
            svc = u.path.rsplit("/", 1)[1]
            ent = json.loads(body or b"{}").get("entity_id", "")
            on = setv("ha/" + ent, {"turn_on": "on", "turn_off": "off", "toggle": "toggle"}.get(svc, "on"))
            return self.reply([{"entity_id": ent, "state": "on" if on else "off"}])
        if not u.path.startswith("/api/"): self.reply({"error": "not found"}, 404)

srv = ThreadingHTTPServer(("127.0.0.1", 0), H)
print("LISTEN %d" % srv.server_address[1], flush=True)
srv.serve_forever()
