#!/usr/bin/env python3
"""Stand-in reCAPTCHA verifier: the sign-in service is not rebuilt here, so the reCAPTCHA module's
tests point RECAPTCHA_VERIFY_URL at this plain server on loopback instead.

Usage: recaptcha_server.py PORT SECRET
POST /siteverify answers {"success": true} only for the secret it was started with and a non-empty
response.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

PORT, SECRET = int(sys.argv[1]), sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        form = {k: v[0] for k, v in parse_qs(body).items()}
        success = self.path == "/siteverify" and form.get("secret") == SECRET and bool(form.get("response"))
        data = json.dumps({"success": success} if success else {"success": False, "error-codes": ["invalid-input"]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
