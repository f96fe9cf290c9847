#!/usr/bin/env python3
"""Stand-in OAuth2 provider: a sign-in service is not rebuilt here, so the OAuth module's tests
talk to this plain server on loopback instead.

Usage: oauth2_server.py PORT CLIENT_ID CLIENT_SECRET
GET /authorize sends the browser back to redirect_uri with a code made from the client id and the
state. POST /token answers the client_credentials, authorization_code and refresh_token grants with
tokens computed from what it is sent, and 401 invalid_client for a wrong client id or secret.
"""
import hashlib
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

PORT, CLIENT_ID, CLIENT_SECRET = int(sys.argv[1]), sys.argv[2], sys.argv[3]


def digest(*parts):
    return hashlib.sha256(":".join(parts).encode()).hexdigest()[:24]


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/authorize" or query.get("client_id") != CLIENT_ID or "redirect_uri" not in query:
            return self.reply(400, {"error": "invalid_request"})
        state = query.get("state", "")
        back = query["redirect_uri"] + ("&" if "?" in query["redirect_uri"] else "?")
        self.send_response(302)
        self.send_header("Location", back + urlencode({"code": digest("code", CLIENT_ID, state), "state": state}))
        self.end_headers()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        form = {k: v[0] for k, v in parse_qs(body).items()}
        if form.get("client_id") != CLIENT_ID or form.get("client_secret") != CLIENT_SECRET:
            return self.reply(401, {"error": "invalid_client"})
        grant = form.get("grant_type")
        seed = {"client_credentials": CLIENT_ID, "authorization_code": form.get("code"),
                "refresh_token": form.get("refresh_token")}.get(grant)
        if not seed:
            return self.reply(400, {"error": "unsupported_grant_type"})
        self.reply(200, {"access_token": "at-" + digest(grant, seed), "refresh_token": "rt-" + digest("refresh", seed),
                         "token_type": "Bearer", "expires_in": 3600})

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
