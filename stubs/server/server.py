#!/usr/bin/env python3
# Stand-in for the galteren.com API (sign-in, licence, billing, notices, updates), used on this
# machine only. It answers as an unpaid site: licence keys and trials are refused, claims stay
# pending. Only the test-only /test/paid route can mark a user or a claim paid.
# Usage: python3 stubs/server/server.py PORT DATAFILE [STATEFILE]   (binds 127.0.0.1 only)
# Users, affiliate codes, notices and the update answer come from DATAFILE. Tokens, seats and read
# notices are kept in STATEFILE, as a website keeps its sessions; the rest is in memory.
import html, json, os, re, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT, DATA = int(sys.argv[1]), json.load(open(sys.argv[2], encoding="utf-8"))
STATE = sys.argv[3] if len(sys.argv) > 3 else None
USERS = DATA.get("users", [])
CODE_TTL = 600  # device codes live 10 min
PRICE = 2.50
L = threading.Lock()  # one lock for all state: handlers run on their own threads
tokens = {}    # token -> {"email", "hw"}
devices = {}   # device_code -> {"user_code", "t", "email"}
seats = {}     # email -> {"holder": hw, "pcs": [{hw, label}]}
paid = set()   # emails with V2 (only /test/paid adds)
claims = {}    # paid claim secret -> email
reads = {}     # email -> set of read notice ids
if STATE and os.path.exists(STATE):
    _s = json.load(open(STATE, encoding="utf-8"))
    tokens.update(_s["tokens"])
    seats.update(_s["seats"])
    reads.update((e, set(ids)) for e, ids in _s["reads"].items())


def save():  # caller holds L
    if STATE:
        with open(STATE + ".tmp", "w", encoding="utf-8") as f:
            json.dump({"tokens": tokens, "seats": seats, "reads": {e: sorted(i) for e, i in reads.items()}}, f)
        os.replace(STATE + ".tmp", STATE)


def user(email):
    e = (email or "").strip().lower()
    return next((u for u in USERS if u["email"].lower() == e), None)


def join(u, hw, label):
    # The first PC that signs in holds the seat; later ones are listed but locked out.
    s = seats.setdefault(u["email"], {"holder": None, "pcs": []})
    pc = next((p for p in s["pcs"] if p["hw"] == hw), None)
    if pc is None:
        s["pcs"].append({"hw": hw, "label": label})
    elif label:
        pc["label"] = label
    if s["holder"] is None:
        s["holder"] = hw


def account(u, hw):
    s = seats.get(u["email"], {"holder": None, "pcs": []})
    return {"user": {"id": u["id"], "name": u["name"], "email": u["email"], "providers": ["password"]},
            "purchases": [],
            "ent": {"v2": u["email"] in paid, "v2_available": True, "app": True},
            "seat": {"state": "ok" if s["holder"] == hw else "locked",
                     "pcs": [dict(p) for p in s["pcs"]]}}


def sign_in(u, b):
    hw, label = str(b.get("hw") or ""), str(b.get("label") or "")
    join(u, hw, label)
    t = secrets.token_urlsafe(32)
    tokens[t] = {"email": u["email"], "hw": hw}
    return {"token": t, "account": account(u, hw)}


def clean_code(c):  # same rule as the app: A-Z and 0-9 only
    return re.sub(r"[^A-Z0-9]", "", str(c or "").upper())


def aff(code):
    c = clean_code(code)
    a = next((a for a in DATA.get("aff", []) if clean_code(a["code"]) == c), None) if c else None
    return {"ok": True, "code": a["code"], "name": a["name"], "pct": a["pct"]} if a else {"ok": False}


def hint(email):
    n, _, d = email.partition("@")
    return n[:1] + "***@" + d


# --- public routes: fn(handler, body) -> (status, json) -------------------------------------
def r_start(h, b):
    dc = secrets.token_urlsafe(24)
    uc = "".join(secrets.choice("BCDFGHJKLMNPQRSTVWXZ") for _ in range(8))
    uc = uc[:4] + "-" + uc[4:]
    devices[dc] = {"user_code": uc, "t": time.time(), "email": None}
    return 200, {"device_code": dc, "user_code": uc, "interval": 2,
                 "url": h.base() + "/app/confirm?code=" + uc}


def r_poll(h, b):
    dc = str(b.get("device_code") or "")
    d = devices.get(dc)
    # An unknown code is treated like an expired one: the app stops polling on 410.
    if d is None or time.time() - d["t"] > CODE_TTL:
        devices.pop(dc, None)
        return 410, {"error": "The code expired."}
    if not d["email"]:
        return 202, {"pending": True}
    del devices[dc]  # one token per confirmed code
    return 200, sign_in(user(d["email"]), b)


def r_login(h, b):
    u = user(b.get("email"))
    if not u or str(b.get("password") or "") != u.get("password"):
        return 401, {"error": "Wrong email or password."}
    return 200, sign_in(u, b)


def r_offer(h, b):
    o = {"price": "$%.2f/month" % PRICE,
         "plan": {"id": "v2", "name": "GALTEREN V2", "period": "month", "amount": PRICE, "currency": "USD"}}
    if "code" in b:
        o["code"] = c = aff(b["code"])
        if c["ok"]:
            o["price_with_code"] = "$%.2f/month" % (PRICE * (100 - c["pct"]) / 100)
    return 200, o


def r_ev(h, b):
    return 200, {"ok": True}


def r_claim(h, b):
    c = str(b.get("claim") or "")
    if not c:
        return 400, {"error": "Missing claim.", "code": "bad"}
    if c not in claims:
        return 202, {"pending": True}
    u = user(claims[c])
    return 200, dict(sign_in(u, b), new_user=False, email_hint=hint(u["email"]))


PUBLIC = {
    "start": r_start, "poll": r_poll, "login": r_login, "offer": r_offer, "ev": r_ev, "claim": r_claim,
    "key": lambda h, b: (403, {"error": "This licence key is not valid."}),
    "aff": lambda h, b: (200, aff(b.get("code"))),
    "update": lambda h, b: (200, DATA["update"] if DATA.get("update") else {"none": True}),
}


# --- bearer routes: fn(handler, body, user, token record) -> (status, json) -----------------
def r_seat_choose(h, b, u, t):
    s = seats.get(u["email"])
    keep = str(b.get("keep") or "")
    hw = str(b.get("hw") or t["hw"])
    if keep == hw:
        join(u, hw, str(b.get("label") or ""))
        s = seats[u["email"]]
    if not s or not any(p["hw"] == keep for p in s["pcs"]):
        return 400, {"error": "That PC is not on this account."}
    s["holder"] = keep
    return 200, {"account": account(u, hw)}


def r_seat_move(h, b, u, t):
    hw = str(b.get("hw") or t["hw"])
    join(u, hw, str(b.get("label") or ""))
    seats[u["email"]]["holder"] = hw
    return 200, {"account": account(u, hw)}


def r_me(h, b, u, t):
    hw = str(b.get("hw") or t["hw"])
    join(u, hw, str(b.get("label") or ""))
    return 200, {"account": account(u, hw)}


def r_logout(h, b, u, t):
    tokens.pop(h.token(), None)
    return 200, {"ok": True}


def r_seat_link(h, b, u, t):
    lang = str(b.get("lang") or "en")
    lang = lang if re.fullmatch(r"[a-z]{2}", lang) else "en"  # never let lang shape the URL
    return 200, {"url": h.base() + "/" + lang + "/v2/?seat=1"}


def r_notices(h, b, u, t):
    rd = reads.get(u["email"], set())
    return 200, {"notices": [{"id": n["id"], "title": n["title"], "body": n["body"],
                              "level": n.get("level", "info"), "read": n["id"] in rd}
                             for n in DATA.get("notices", [])]}


def r_notices_read(h, b, u, t):
    ids = b.get("ids")
    ids = ids if isinstance(ids, list) else [ids] if ids is not None else []
    reads.setdefault(u["email"], set()).update(str(i) for i in ids)
    return 200, {"ok": True}


def r_report(h, b, u, t):
    return 200, {"ok": True}


BEARER = {
    "me": r_me, "logout": r_logout, "seat/choose": r_seat_choose, "seat/move": r_seat_move,
    "seat/link": r_seat_link, "notices": r_notices, "notices/read": r_notices_read,
    "trial/report": r_report,
    "trial": lambda h, b, u, t: (403, {"error": "The free trial is not available for this account."}),
}


# --- test-only routes: no start script or README uses them -----------------------------------
def t_paid(h, b):
    if not b.get("email") and not b.get("claim"):
        return 400, {"error": "Send email, claim or both."}
    u = user(b.get("email")) if b.get("email") else (USERS[0] if USERS else None)
    if not u:
        return 404, {"error": "No such user."}
    paid.add(u["email"])
    if b.get("claim"):
        claims[str(b["claim"])] = u["email"]
    return 200, {"ok": True, "email": u["email"]}


class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive, as the app's HttpWebRequest expects

    def log_message(self, *a):  # quiet: nobody may be reading stderr
        pass

    def base(self):
        return "http://" + (self.headers.get("Host") or "127.0.0.1:%d" % PORT)

    def token(self):
        a = self.headers.get("Authorization") or ""
        return a[7:].strip() if a.startswith("Bearer ") else ""

    def send(self, st, body, ctype="application/json; charset=utf-8"):
        data = (body if isinstance(body, str) else json.dumps(body)).encode()
        self.send_response(st)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        with L:
            if u.path == "/app/confirm":
                return self.send(*self.confirm(q), ctype="text/html; charset=utf-8")
        self.send(405 if u.path.startswith("/api/app/") else 404,
                  {"error": "Use POST." if u.path.startswith("/api/app/") else "Not found."})

    def confirm(self, q):
        d = next((d for d in devices.values() if d["user_code"] == (q.get("code") or "").upper()), None)
        u = user(q["email"]) if q.get("email") else (USERS[0] if USERS else None)
        if d is None or time.time() - d["t"] > CODE_TTL:
            st, msg = 410, "This code is unknown or has expired. Start the sign-in again in the app."
        elif u is None:
            st, msg = 404, "No such account."
        else:
            d["email"] = u["email"]
            st, msg = 200, "Signed in as %s. You can go back to GALTEREN V2." % u["email"]
        return st, "<!doctype html><title>GALTEREN sign-in</title><p>%s</p>" % html.escape(msg)

    def do_POST(self):
        path = urlsplit(self.path).path
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))  # always drain: keep-alive
        try:
            b = json.loads(raw or b"{}")
        except ValueError:
            return self.send(400, {"error": "Bad JSON."})
        b = b if isinstance(b, dict) else {}
        r = path[len("/api/app/"):] if path.startswith("/api/app/") else None
        with L:
            if r in PUBLIC:
                res = PUBLIC[r](self, b)
                save()
                return self.send(*res)
            if r in BEARER:
                t = tokens.get(self.token())
                if not t:
                    return self.send(401, {"error": "Sign in again."})
                res = BEARER[r](self, b, user(t["email"]), t)
                save()
                return self.send(*res)
            if path == "/test/paid":
                return self.send(*t_paid(self, b))
        self.send(404, {"error": "Not found."})


if __name__ == "__main__":
    srv = ThreadingHTTPServer(("127.0.0.1", PORT), H)
    srv.daemon_threads = True
    print("server on http://127.0.0.1:%d" % PORT, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
