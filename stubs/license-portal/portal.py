"""Stand-in for the DalraRio licence portal that Activate Pro signs in with, serving loopback only.

GET /activate?port=P&state=S&challenge=C redirects the browser to the desktop's callback,
http://127.0.0.1:P/dalrario/activate?state=S&code=K, with a fresh one-time code K. POST
/api/pro/activate with {"code", "state", "verifier"} answers 401 when the code was never issued
or already used, the state differs, or the verifier's SHA-256 (base64url) is not the challenge;
otherwise it always refuses: 403, no licence.

    python3 portal.py [PORT]      (prints the address it listens on; 0 or none picks a free port)
"""
import base64
import hashlib
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

issued = {}


class Portal(BaseHTTPRequestHandler):
    def answer(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        query = {name: values[0] for name, values in parse_qs(url.query).items()}
        if url.path != "/activate" or not all(name in query for name in ("port", "state", "challenge")) \
                or not query["port"].isdigit():
            return self.answer(404)
        code = secrets.token_urlsafe(32)
        issued[code] = (query["state"], query["challenge"])
        target = "http://127.0.0.1:%s/dalrario/activate?%s" % (query["port"], urlencode({"state": query["state"], "code": code}))
        self.answer(302, headers=[("Location", target)])

    def do_POST(self):
        if urlsplit(self.path).path != "/api/pro/activate":
            return self.answer(404)
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            state, challenge = issued.pop(request["code"])
            digest = base64.urlsafe_b64encode(hashlib.sha256(request["verifier"].encode("ascii")).digest()).rstrip(b"=").decode()
            signed_in = state == request["state"] and digest == challenge
        except (ValueError, KeyError, TypeError, AttributeError):
            signed_in = False
        if not signed_in:
            return self.answer(401, b'{"error":"sign-in expired"}', [("Content-Type", "application/json")])
        # The stand-in grants no licence to anyone.
        self.answer(403, b'{"error":"no licence"}', [("Content-Type", "application/json")])

    def log_message(self, format, *args):
        pass


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Portal)
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
