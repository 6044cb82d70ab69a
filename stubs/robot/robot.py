#!/usr/bin/env python3
"""Stand-in for a DorviVex stage robot (what RobotHub talks to), on 127.0.0.1 only.

It announces itself every half second with the UDP beacon "DORVIVEX-ROBOT name=... port=..." sent to
127.0.0.1:5211 (RobotHub.BeaconPort) and answers the TCP text link on its own port:
PING -> STATE line; MODE x -> mode x; STOP -> idle; HAS name size -> YES/NO; PUT name size + bytes ->
file saved, OK; DANCE/GESTURE/WALK/TURN/HEAD/SAY/... -> DONE; anything else -> ERR.
Every line it gets is printed as "GOT <line>" (stdout), after a first "LISTEN <port>".
Usage: robot.py NAME FILES_DIR [BEACON_PORT]
"""
import os, socket, sys, threading, time

name, files = sys.argv[1], sys.argv[2]
beacon_port = int(sys.argv[3]) if len(sys.argv) > 3 else 5211
os.makedirs(files, exist_ok=True)
state = {"mode": "prepare", "busy": "-"}
MOVES = ("DANCE", "GESTURE", "WALK", "TURN", "HEAD", "SAY", "TALK", "MARK", "HOME", "IDLE",
         "CUSTOM", "CIDLE", "GETUP", "LIEDOWN", "SOUNDSTOP")

def out(text):
    print(text, flush=True)

def state_line():
    return "STATE mode=%s battery=83 fallen=0 busy=%s sim=1 idle=0 arms=0 mark=0\n" % (state["mode"], state["busy"])

def serve(conn):
    rd = conn.makefile("rb")
    def send(text): conn.sendall(text.encode())
    try:
        send(state_line())
        while True:
            raw = rd.readline()
            if not raw:
                break
            line = raw.decode("utf-8").strip()
            if not line:
                continue
            out("GOT " + line)
            word, *args = line.split(" ")
            word = word.upper()
            if word == "PING":
                send(state_line())
            elif word == "MODE" and args:
                state["mode"] = args[0]; send(state_line())
            elif word == "STOP":
                state["busy"] = "-"; send(state_line())
            elif word == "HAS" and len(args) == 2:
                path = os.path.join(files, os.path.basename(args[0]))
                send("YES\n" if os.path.isfile(path) and os.path.getsize(path) == int(args[1]) else "NO\n")
            elif word == "PUT" and len(args) == 2:
                data = rd.read(int(args[1]))
                with open(os.path.join(files, os.path.basename(args[0])), "wb") as f:
                    f.write(data)
                send("OK %d\n" % len(data))
            elif word in MOVES:
                state["busy"] = word.lower(); send(state_line())
                state["busy"] = "-"; send("DONE %s\n" % line)
            else:
                send("ERR unknown command %s\n" % word)
    except OSError:
        pass
    finally:
        conn.close()

srv = socket.socket(); srv.bind(("127.0.0.1", 0)); srv.listen()
port = srv.getsockname()[1]
out("LISTEN %d" % port)

def beacon():
    msg = ("DORVIVEX-ROBOT name=%s port=%d" % (name, port)).encode()
    while True:
        with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as u:   # a fresh source port each time
            u.sendto(msg, ("127.0.0.1", beacon_port))
        time.sleep(0.5)

threading.Thread(target=beacon, daemon=True).start()
while True:
    c, _ = srv.accept()
    threading.Thread(target=serve, args=(c,), daemon=True).start()
