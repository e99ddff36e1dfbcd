#!/usr/bin/env python3
"""Stand-in for the FenraRa update and API server, on 127.0.0.1.

Usage: server.py [port] [release folder] [bytes per second]
Port 0 takes a free port; the port in use is printed on the first line.
The release folder holds:
  api.json      the API reply (server status, news), served as /api.json
  release.json  version, notes, gameExe and an optional launcher entry
                {version, file, mandatory, sha256}: file is served at its own path
  files/        the game files, served as /files/<path>
/manifest.json is built at each request: release.json plus every file under files/ with its
size and SHA-256 (and the launcher file's SHA-256 unless release.json gives one).
"""
import hashlib, http.server, json, os, sys, time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
ROOT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), 'release'))
RATE = int(sys.argv[3]) if len(sys.argv) > 3 else 0


def sha256(path):
    h = hashlib.sha256()
    with open(path, 'rb') as f:
        for block in iter(lambda: f.read(1 << 20), b''):
            h.update(block)
    return h.hexdigest()


def release():
    with open(os.path.join(ROOT, 'release.json'), encoding='utf-8') as f:
        return json.load(f)


def manifest():
    m = release()
    base = os.path.join(ROOT, 'files')
    m['files'] = []
    for folder, _, names in os.walk(base):
        for name in sorted(names):
            full = os.path.join(folder, name)
            rel = os.path.relpath(full, base).replace(os.sep, '/')
            m['files'].append({'path': rel, 'size': os.path.getsize(full), 'sha256': sha256(full)})
    launcher = m.get('launcher')
    if launcher and launcher.get('file'):
        launcher['url'] = launcher['file']
        launcher.setdefault('sha256', sha256(os.path.join(ROOT, launcher['file'])))
    return json.dumps(m).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split('?')[0].lstrip('/')
        launcher = release().get('launcher') or {}
        if path == 'manifest.json':
            return self.reply(manifest())
        if path == 'api.json' or path.startswith('files/') or path == launcher.get('file'):
            full = os.path.realpath(os.path.join(ROOT, *path.split('/')))
            if full.startswith(ROOT + os.sep) and os.path.isfile(full):
                with open(full, 'rb') as f:
                    return self.reply(f.read())
        self.send_error(404)

    def reply(self, body):
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        step = RATE // 10 if RATE else len(body) or 1
        for i in range(0, len(body), step):
            self.wfile.write(body[i:i + step])
            if RATE:
                time.sleep(0.1)


server = http.server.ThreadingHTTPServer(('127.0.0.1', PORT), Handler)
print(server.server_port, flush=True)
server.serve_forever()
