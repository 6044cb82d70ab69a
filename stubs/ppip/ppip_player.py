#!/usr/bin/env python3
"""Stand-in for a PPIP video player (a SmallVp box) that connects to DorviVex's PpipServer
(TCP 5555 by default), on 127.0.0.1 only. It introduces itself with "OK:smallpp[ID]", reads the
20-byte command frames (ALIVE keep-alives are skipped), takes uploads "UCIM=" / "UCVI=" + slot +
size on 10 digits followed by the file (saved as FILES_DIR/<slot>.bin, then "OK:UCxx:<slot>" back),
answers "OK:SLEEP:ENTERSLEEP" / "OK:SLEEP:WAKEUP" to SLEEP / WAKEUP, and prints every command as
"GOT <command>" (uploads as "GOT UCVI=A <size>").
Usage: ppip_player.py ID FILES_DIR [PORT]
"""
import os, socket, sys, time

pid, files = sys.argv[1], sys.argv[2]
port = int(sys.argv[3]) if len(sys.argv) > 3 else 5555
os.makedirs(files, exist_ok=True)

def read(s, n):
    buf = b""
    while len(buf) < n:
        part = s.recv(n - len(buf))
        if not part: raise EOFError
        buf += part
    return buf

while True:                      # the server may not be up yet: try again
    try:
        s = socket.create_connection(("127.0.0.1", port)); break
    except OSError:
        time.sleep(0.2)
s.sendall(("OK:smallpp[%s]" % pid).encode())
print("CONNECTED", flush=True)
try:
    while True:
        cmd = read(s, 20).decode("ascii").rstrip()
        if cmd == "ALIVE": continue
        if cmd[:5] in ("UCIM=", "UCVI="):
            slot, size = cmd[5], int(cmd[6:16])
            with open(os.path.join(files, slot + ".bin"), "wb") as f:
                f.write(read(s, size))
            print("GOT %s%s %d" % (cmd[:5], slot, size), flush=True)
            s.sendall(("OK:%s:%s" % (cmd[:4], slot)).encode())
            continue
        print("GOT " + cmd, flush=True)
        if "SLEEP" in cmd: s.sendall(b"OK:SLEEP:ENTERSLEEP")
        elif "WAKEUP" in cmd: s.sendall(b"OK:SLEEP:WAKEUP")
except (EOFError, OSError):
    print("CLOSED", flush=True)
