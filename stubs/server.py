#!/usr/bin/env python3
"""Stand-in for the ElvaNix API server and its file host, for running the launcher and its tests on
127.0.0.1. Not the real server: users, servers, news and socials come from a JSON data file, tokens
are kept in memory, and the manifest is built at each request from the files of a game folder.
python3 stubs/server.py [--port 5080] [--data stubs/data.json] [--game stubs/game]"""
import argparse, hashlib, json, os, secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

here = os.path.dirname(os.path.abspath(__file__))
parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=5080)
parser.add_argument("--data", default=os.path.join(here, "data.json"))
parser.add_argument("--game", default=os.path.join(here, "game"))
args = parser.parse_args()
with open(args.data, encoding="utf-8") as f:
    data = json.load(f)
tokens = {}  # token -> user
PROFILE_KEYS = ("level", "exp", "exp_need", "admin", "money", "bank", "donate", "vip_until")


def profile(user):
    return dict({"name": user["nick"]}, **{k: user[k] for k in PROFILE_KEYS})


def game_files():
    """'/'-separated path relative to the game folder -> full path."""
    files = {}
    for root, _, names in os.walk(args.game):
        for name in names:
            full = os.path.join(root, name)
            files[os.path.relpath(full, args.game).replace(os.sep, "/")] = full
    return files


def manifest():
    entries = []
    for path, full in sorted(game_files().items()):
        with open(full, "rb") as f:
            entries.append({"path": path, "size": os.path.getsize(full), "sha256": hashlib.sha256(f.read()).hexdigest()})
    return {"files": entries}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, code, body=None, raw=b""):
        if body is not None:
            raw = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length)) if length else {}
        path = self.path.split("?")[0]
        auth = self.headers.get("Authorization", "")
        token = auth[len("Bearer "):] if auth.startswith("Bearer ") else None
        user = tokens.get(token)
        expired = {"error": "Сессия истекла, войдите снова"}

        if (method, path) == ("POST", "/api/launcher/login"):
            match = [u for u in data["users"] if u["nick"] == body.get("nick") and u["password"] == body.get("password")]
            if not match:
                return self.answer(401, {"error": "Неверный ник или пароль"})
            token = secrets.token_hex(16)
            tokens[token] = match[0]
            return self.answer(200, {"token": token, "profile": profile(match[0])})
        if (method, path) == ("GET", "/api/launcher/me"):
            return self.answer(200, {"profile": profile(user)}) if user else self.answer(401, expired)
        if (method, path) == ("GET", "/api/launcher/servers"):
            return self.answer(200, {"servers": data["servers"]})
        if (method, path) == ("POST", "/api/launcher/play"):
            if not user:
                return self.answer(401, expired)
            server = next((s for s in data["servers"] if s["id"] == body.get("server_id")), None)
            if server is None:
                return self.answer(404, {"error": "Сервер не найден"})
            if server["status"] != "open":
                return self.answer(403, {"error": "Сервер «" + server["name"] + "» закрыт"})
            return self.answer(200, {"nick": user["nick"], "server_ip": server["ip"], "server_port": server["port"]})
        if (method, path) == ("GET", "/api/launcher/info"):
            return self.answer(200, {"socials": data["socials"]})
        if (method, path) == ("GET", "/api/launcher/news"):
            return self.answer(200, {"news": data["news"]})
        if (method, path) == ("POST", "/api/launcher/logout"):
            if not user:
                return self.answer(401, expired)
            del tokens[token]
            return self.answer(200, {})
        if (method, path) == ("GET", "/game/manifest.json"):
            return self.answer(200, manifest())
        full = game_files().get(path[len("/game/"):]) if method == "GET" and path.startswith("/game/") else None
        if full is None:
            return self.answer(404)
        with open(full, "rb") as f:
            self.answer(200, raw=f.read())


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
