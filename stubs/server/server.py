#!/usr/bin/env python3
"""Stand-in for the launcher's server (sign-in, billing, game data), which can't be had here.

It answers only the requests the launcher sends: the API under /app/ (parameters in the query or
a form body, the session in the session_id or id_mw cookie) and the JSON addresses of ServerRequest (a JSON
body). Answers come from data.json beside it. It listens on the address of the ServerAddress
setting in src/App.config. Nothing is ever paid: no balance is ever raised.
"""
import hashlib
import json
import os
import secrets
import sys
import xml.etree.ElementTree as ElementTree
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
GAMES = os.path.join(HERE, "games")  # each game's files, as the launcher installs them
DATA = json.load(open(os.path.join(HERE, "data.json"), encoding="utf-8"))
SESSIONS = {}      # session id -> user
AUTH_TOKENS = {}   # 2FA auth token -> user
ANALYTICS = []     # events received


def server_address():
    config = ElementTree.parse(os.path.join(HERE, "..", "..", "src", "App.config"))
    for setting in config.iter("setting"):
        if setting.get("name") == "ServerAddress":
            return urlparse(setting.find("value").text)
    raise SystemExit("no ServerAddress setting")


ADDRESS = server_address()
BASE = "%s://%s" % (ADDRESS.scheme, ADDRESS.netloc)


def signed_in(user, client_ip):
    session_id = secrets.token_hex(16)
    SESSIONS[session_id] = user
    return {"status": "success",
            "session_data": {"session_id": session_id, "ip": client_ip},
            "user_data": {"daily_rewards": user["daily_rewards"], "game_auto_login": user["game_auto_login"],
                          "two_factor": user["two_factor"]},
            "master_account": {"mid": user["mid"]}}


def signin(p, user, client_ip):
    if p.get("type_login") == "phone":
        user = next((u for u in DATA["users"] if u["phone"] == p.get("phone") and u["phone_code"] == p.get("phone_code")), None)
    else:
        user = next((u for u in DATA["users"] if u["email"] == p.get("email")), None)
    if user is None or user["password"] != p.get("password"):
        return {"status": "danger", "text": "wrong.login.or.password", "input": "password"}
    if user["two_factor"]:
        token = secrets.token_hex(8)
        AUTH_TOKENS[token] = user
        return {"status": "2fa_required", "available_methods": ["email"], "auth_token": token}
    return signed_in(user, client_ip)


def send_2fa_code(p, user, client_ip):
    if p.get("auth_token") not in AUTH_TOKENS:
        return {"status": "error", "text": "bad.auth.token", "time_show": 0}
    return {"status": "success", "text": "2fa.code.sent", "time_show": 60}


def login_with_2fa(p, user, client_ip):
    user = AUTH_TOKENS.get(p.get("auth_token"))
    if user is None or user["code"] != p.get("code"):
        return {"status": "error", "text": "wrong.2fa.code"}
    del AUTH_TOKENS[p["auth_token"]]
    return signed_in(user, client_ip)


def game_accounts(p, user):
    return user["accounts"].setdefault(p.get("sid", ""), [])


def refresh_accounts(p, user, client_ip):
    return {"status": "success", "accounts": [{"login": a["login"], "chars": a["chars"]} for a in game_accounts(p, user)]}


def refresh_balance(p, user, client_ip):
    return {"status": "success", "balance": user["balance"]}


def create_game_account(p, user, client_ip):
    login = p.get("prefix", "") + p.get("login", "")
    accounts = game_accounts(p, user)
    if not p.get("login") or any(a["login"] == login for a in accounts):
        return {"status": "danger", "text": "account.exists", "input": "login"}
    accounts.append({"login": login, "password": p.get("password", ""), "chars": []})
    return {"status": "success", "login": login}


def account_password(p, user, client_ip):
    account = next((a for a in game_accounts(p, user) if a["login"] == p.get("account_name")), None)
    return {"status": "success", "password": account["password"]} if account else {"status": "error", "text": "no.account"}


def checkout(p, user, client_ip):
    method = next((m for m in DATA["payment_methods"] if m["id"] == p.get("payment_method")), None)
    if method is None or not p.get("sum", "").isdigit():
        return {"status": "danger", "text": "bad.payment"}
    fields = {"sum": p["sum"], "mid": str(user["mid"]), "email": user["email"], "order": secrets.token_hex(6)}
    if method["post"]:
        return {"status": "success", "location": BASE + method["url"], "post": fields}
    return {"status": "success", "location": "%s%s?sum=%s&order=%s" % (BASE, method["url"], fields["sum"], fields["order"])}


def buy_in_game(p, user, client_ip):
    currency = next((c for c in DATA["in_game_currency"] if str(c["type_id"]) == p.get("type_id")), None)
    if currency is None or not p.get("count", "").isdigit():
        return {"status": "danger", "text": "bad.request"}
    cost = int(p["count"]) * currency["price"]
    if cost > user["balance"]:
        return {"status": "danger", "text": "not.enough.balance"}
    user["balance"] -= cost
    return {"status": "success", "balance": user["balance"]}


API = {  # name -> (answer, needs a session)
    "signin": (signin, False),
    "send_2fa_confirm_code": (send_2fa_code, False),
    "login_with_2fa_code": (login_with_2fa, False),
    "get_server_list": (lambda p, u, ip: DATA["servers"], False),
    "get_in_game_currency": (lambda p, u, ip: {"status": "success", "currency": DATA["in_game_currency"]}, False),
    "get_payment_system_methods": (lambda p, u, ip: {"status": "success", "methods": [
        {"id": m["id"], "name": m["name"]} for m in DATA["payment_methods"]]}, False),
    "refresh_accounts": (refresh_accounts, True),
    "refresh_balance": (refresh_balance, True),
    "create_game_account": (create_game_account, True),
    "get_account_password": (account_password, True),
    "checkout": (checkout, True),
    "buy_in_game_currency": (buy_in_game, True),
}


def by_game(name, key):
    return lambda body: {key: DATA[name].get(body.get("game"), [])}


def analytics(body):
    ANALYTICS.append(body)
    return {"status": "success"}


def game_update(body):
    """The game's file list, computed from its folder under games/; files in system/ are important,
    those in except_files (the player's settings) excepted. A game with no files for delete gets no such list."""
    game = body.get("game", "")
    folder = os.path.join(GAMES, game)
    files = []
    for root, _, names in os.walk(folder) if game in os.listdir(GAMES) else []:
        for name in sorted(names):
            path = os.path.join(root, name)
            relative = os.path.relpath(path, folder)
            data = open(path, "rb").read()
            files.append({"local_name": relative.replace(os.sep, "\\"),
                          "server_name": "%s/files/%s/%s" % (BASE, game, relative.replace(os.sep, "/")),
                          "size": len(data), "zip_size": len(data), "md5_hash": hashlib.md5(data).hexdigest(),
                          "crc": "", "crc_zip": "", "is_force": 0, "already_downloaded": 0, "prev_downloaded": 0,
                          "file_time_last_writed": str(int(os.path.getmtime(path))),
                          "is_important": 1 if relative.startswith("system" + os.sep) else 0, "is_except": "1" if relative.replace(os.sep, "\\") in DATA["except_files"].get(game, []) else "0"})
    deleted = [{"local_name": name} for name in DATA["files_for_delete"].get(game, [])]
    answer = {"result_json_files_arr": files}
    if deleted:
        answer["files_for_delete"] = deleted
    return answer


JSON_ADDRESSES = {
    "news": by_game("news", "news"),
    "notifications": by_game("notifications", "notifications"),
    "system_notifications": by_game("system_notifications", "system_notifications"),
    "gallery": by_game("gallery", "gallery"),
    "proxy_list": by_game("proxies", "proxies"),
    "multilang": lambda body: DATA["multilang"].get(body.get("lang_code"), {}),
    "analytics": analytics,
    "game_update": game_update,
}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, payload):
        data = payload if isinstance(payload, bytes) else json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream" if isinstance(payload, bytes) else "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_request(self, body):
        url = urlparse(self.path)
        name = url.path.strip("/")
        if name.startswith("app/") and name[4:] in API:
            params = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
            if self.headers.get("Content-Type", "").startswith("application/x-www-form-urlencoded"):
                params.update({k: v[0] for k, v in parse_qs(body.decode("utf-8"), keep_blank_values=True).items()})
            cookie = SimpleCookie(self.headers.get("Cookie", ""))
            # Some requests carry the session only in the id_mw cookie.
            session = cookie.get("session_id") or cookie.get("id_mw")
            user = SESSIONS.get(session.value) if session else None
            handler, needs_session = API[name[4:]]
            if needs_session and user is None:
                return self.answer(200, {"status": "error", "text": "not.authorized"})
            return self.answer(200, handler(params, user, self.client_address[0]))
        if name in JSON_ADDRESSES and body:
            return self.answer(200, JSON_ADDRESSES[name](json.loads(body)))
        path = os.path.realpath(os.path.join(GAMES, unquote(name[len("files/"):])))
        if name.startswith("files/") and path.startswith(GAMES + os.sep) and os.path.isfile(path):
            return self.answer(200, open(path, "rb").read())
        if name == "analytics":
            return self.answer(200, ANALYTICS)
        self.answer(404, {"status": "error", "text": "not.found"})

    def do_GET(self):
        self.handle_request(b"")

    def do_POST(self):
        self.handle_request(self.rfile.read(int(self.headers.get("Content-Length", 0))))

    def log_message(self, format, *args):
        sys.stderr.write("server: %s\n" % (format % args))


if __name__ == "__main__":
    ThreadingHTTPServer((ADDRESS.hostname, ADDRESS.port), Handler).serve_forever()
