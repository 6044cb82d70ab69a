#!/usr/bin/env python3
"""Stand-in for a module on DorviVex's module bus (ModuleBus): the mask controller (MaskCtl), the
holofan or any other peer a venue declares, on 127.0.0.1 only. It listens on a TCP port
(transport "tcp") or on the Unix socket that .NET's NamedPipeClientStream opens for a pipe name
(transport "pipe": <temp dir>/CoreFxPipe_<name>), and prints every command it receives as
"GOT <text>" (stdout), after a first "LISTEN <port or path>". Framing "raw" (the bytes as sent) or
"len32" (4-byte little-endian length, then the text NUL-terminated), text in Windows-1252.
Usage: module_peer.py tcp|PIPE_SOCKET_PATH [raw|len32]
"""
import os, socket, struct, sys, threading

where = sys.argv[1]
len32 = len(sys.argv) > 2 and sys.argv[2] == "len32"

def got(data):
    print("GOT " + data.decode("cp1252").rstrip("\0"), flush=True)

def serve(conn):
    with conn:
        while True:
            if len32:
                head = conn.recv(4, socket.MSG_WAITALL)
                if len(head) < 4: return
                body = conn.recv(struct.unpack("<i", head)[0], socket.MSG_WAITALL)
                got(body)
            else:
                data = conn.recv(65536)
                if not data: return
                got(data)

if where == "tcp":
    srv = socket.socket(); srv.bind(("127.0.0.1", 0)); addr = srv.getsockname()[1]
else:
    if os.path.exists(where): os.unlink(where)
    srv = socket.socket(socket.AF_UNIX); srv.bind(where); addr = where
srv.listen()
print("LISTEN %s" % addr, flush=True)
while True:
    c, _ = srv.accept()
    threading.Thread(target=serve, args=(c,), daemon=True).start()
