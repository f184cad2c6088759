#!/usr/bin/env python3
# Stand-in for the VelneLix licence server (License.Server, POST /activate with JSON
# {"email", "machine"}), on 127.0.0.1 only: usage license_server.py <port>.
# It holds no purchases, so it always refuses, as the real server answers an unknown buyer:
# a bad e-mail gets 400 {"ok":false,"error":"invalid"}, any other 404 {"ok":false,"error":"not_found"}.
# It never issues a token. Each request is recorded in $VELNELIX_STATE/license.log.
import json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOG = os.path.join(os.environ.get("VELNELIX_STATE") or ".run/state", "license.log")

class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path != "/activate":
            return self.answer(404, {"ok": False, "error": "not_found"})
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            email, machine = str(req.get("email", "")).strip(), str(req.get("machine", ""))
        except (ValueError, AttributeError):
            return self.answer(400, {"ok": False, "error": "invalid"})
        error = "invalid" if "@" not in email.strip("@") else "not_found"
        with open(LOG, "a") as f:
            f.write("%s activate email=%s machine=%s -> %s\n" % (time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()), email, machine, error))
        self.answer(400 if error == "invalid" else 404, {"ok": False, "error": error})

    def log_message(self, *args):
        pass

os.makedirs(os.path.dirname(LOG), exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
