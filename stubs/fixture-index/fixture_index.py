#!/usr/bin/env python3
"""Stand-in for the online fixture library that the fixture library window updates from
(FixtureLibrary.UpdateAsync), on 127.0.0.1 only. It serves a folder of QLC+ .qxf files the way the
library site does: GET index.json gives the manifest (version, updated, files: path, sha256, size,
key = "Manufacturer/Model", as FixtureLibrary.BuildIndex writes it), GET <path> gives the file.
The program is pointed at it by DORVIVEX_FIXTURES_URL=http://127.0.0.1:PORT/ .
Usage: fixture_index.py DIR [PORT]   (PORT 0 or absent: any free port; prints "LISTEN <port>")
"""
import hashlib, json, os, sys, time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

root = os.path.abspath(sys.argv[1])

def key_of(path):
    tree = ET.parse(path).getroot()
    text = {el.tag.split('}')[-1]: (el.text or '').strip() for el in tree}
    return text.get('Manufacturer', '') + '/' + text.get('Model', '')

def index():
    files = []
    for d, _, names in os.walk(root):
        for n in sorted(names):
            if not n.lower().endswith('.qxf'):
                continue
            p = os.path.join(d, n)
            data = open(p, 'rb').read()
            files.append({'size': len(data), 'path': os.path.relpath(p, root).replace(os.sep, '/'),
                          'sha256': hashlib.sha256(data).hexdigest(), 'key': key_of(p)})
    return {'version': 1, 'updated': time.strftime('%Y-%m-%dT%H:%M:%SZ', time.gmtime()), 'files': files}

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        rel = unquote(urlsplit(self.path).path).lstrip('/')
        if rel == 'index.json':
            body = json.dumps(index()).encode()
        else:
            p = os.path.abspath(os.path.join(root, rel))
            if not p.startswith(root + os.sep) or not os.path.isfile(p):
                self.send_error(404); return
            body = open(p, 'rb').read()
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass

srv = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print('LISTEN', srv.server_address[1], flush=True)
srv.serve_forever()
