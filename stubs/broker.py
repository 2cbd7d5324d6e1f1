#!/usr/bin/env python3
# Stand-in for the publisher's sign-in broker (a sign-in service, not rebuilt here): a loopback
# server for `python3 stubs/broker.py PORT`, named by "broker" in publisher.json.
# GET /authorize sends the browser back to redirect_uri with the state and a one-time code;
# POST /token turns that code (checked against the PKCE challenge, redirect_uri and plugin) or a
# refresh_token into a grant of fresh random tokens.
import base64, hashlib, json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

codes, refresh = {}, {}

def grant(plugin):
    token = secrets.token_urlsafe(24)
    refresh[token] = plugin
    return {"access_token": plugin + "." + secrets.token_urlsafe(24), "refresh_token": token, "expires_in": 3600, "token_type": "Bearer"}

class Broker(BaseHTTPRequestHandler):
    def log_message(self, *args): pass

    def answer(self, status, body=None, location=None):
        data = json.dumps(body if body is not None else {}).encode()
        self.send_response(status)
        if location: self.send_header("Location", location)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/authorize" or not all(q.get(k) for k in ("redirect_uri", "state", "code_challenge", "plugin")):
            return self.answer(400, {"error": "invalid_request"})
        code = secrets.token_urlsafe(24)
        codes[code] = (q["plugin"], q["code_challenge"], q["redirect_uri"])
        self.answer(302, location=q["redirect_uri"] + "?" + urlencode({"state": q["state"], "code": code}))

    def do_POST(self):
        try: p = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError: return self.answer(400, {"error": "invalid_request"})
        if self.path != "/token": return self.answer(404, {"error": "not_found"})
        if p.get("grant_type") == "refresh_token" and refresh.get(p.get("refresh_token")) == p.get("plugin"):
            del refresh[p["refresh_token"]]
            return self.answer(200, grant(p["plugin"]))
        plugin, challenge, redirect = codes.pop(p.get("code"), (None, None, None))
        verifier = base64.urlsafe_b64encode(hashlib.sha256(p.get("code_verifier", "").encode()).digest()).decode().rstrip("=")
        if p.get("grant_type") != "authorization_code" or plugin != p.get("plugin") or challenge != verifier or redirect != p.get("redirect_uri"):
            return self.answer(400, {"error": "invalid_grant"})
        self.answer(200, grant(plugin))

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Broker).serve_forever()
