#!/usr/bin/env python3
# Stand-in for the ElteDor licence server, for trying the program where the real server cannot be
# reached. It never grants a licence: every key and trial is refused, and no order ever becomes
# paid. It signs nothing and holds no key.
#
# Usage: python3 stubs/license-server.py PORT
# then start the program with ELTEDOR_LICENSE_URL=http://127.0.0.1:PORT/license/
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

PREFIX = "/license/"
orders = {}  # order_token -> {"domain", "duration_type", "order_code"}


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, status=200):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return {}
        return body if isinstance(body, dict) else {}

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.read_json()
        if path == PREFIX + "api/activate":
            self.answer({"valid": False, "error": "invalid_key"})
        elif path == PREFIX + "api/trial-start":
            self.answer({"valid": False, "error": "trial_already_used"})
        elif path == PREFIX + "api/order/create":
            domain, duration_type = body.get("domain"), body.get("duration_type")
            if not domain or not duration_type:
                self.answer({"ok": False, "error": "invalid_request"})
                return
            token = secrets.token_hex(16)
            code = "DH" + secrets.token_hex(4).upper()
            orders[token] = {"domain": domain, "duration_type": duration_type, "order_code": code}
            self.answer({"ok": True, "order_token": token, "order_code": code})
        elif path == PREFIX + "api/verify":
            self.answer({"error": "invalid_key"})
        else:
            self.answer({"error": "not_found"}, 404)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != PREFIX + "api/order/status":
            self.answer({"error": "not_found"}, 404)
            return
        query = parse_qs(url.query)
        order = orders.get((query.get("order_token") or [""])[0])
        if order is None or order["domain"] != (query.get("domain") or [""])[0]:
            self.answer({"ok": False, "error": "invalid_request"})
            return
        self.answer({"ok": True, "status": "pending"})


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: license-server.py PORT")
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
