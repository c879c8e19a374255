#!/usr/bin/env python3
"""A stand-in for the ministry's prescription portal (http://e-services.minagric.gr/), which
can't be reached from these machines.

It serves only what src/frmMain.cs finds, clicks or reads, with the portal's ZK class names and
id suffixes: the home page (terms popup, login, prescribing tile), and the prescriber page with
its list, the prescription window, the customer window, the line dialog with its crop and
active-substance lists, finalizing, the direct-sale popup and printing (portal.js builds them).
Customers and prescriptions are kept in a JSON state file, written after every change; every
answer is computed from it. Signing in takes any non-empty user name and password.

usage: server.py STATE.json [--port 80]
"""
import argparse, http.cookies, json, os, re, secrets, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
JQUERY = "/usr/share/javascript/jquery/jquery.min.js"
# The XPaths that GoToMainPanel uses; the pages are built from them.
TERMS = "//div[2]/div/div/div/div/div/div/span/span"
LOGIN = ("//div[@id='login']/div[2]/div/div[2]/div/div/div/div/div/div[2]/div/div/div/div/div/div/div/div/div/div/"
         "div[3]/div/div/div[2]/div/div/div/div/div/fieldset/div/div/table/tbody/tr[3]/td[3]/div")
TILE = "//div[@id='button']/div[2]/div/div[2]/div/div/div[12]/div/div/span/span"

lock = threading.Lock()
sessions = {}
state = None
state_path = None


def nest(xpath, leaf):
    """The HTML that an XPath of child steps finds: each tag[n] gets n-1 empty siblings first."""
    html = leaf
    for step in reversed(xpath.lstrip("/").split("/")):
        tag, n, ident = re.fullmatch(r"(\w+)(?:\[(\d+)\])?(?:\[@id='([^']*)'\])?", step).groups()
        attrs = ' id="%s"' % ident if ident else ""
        html = "<%s></%s>" % (tag, tag) * (int(n or 1) - 1) + "<%s%s>%s</%s>" % (tag, attrs, html, tag)
    return html


def page(title, body, data=None):
    return ("<!DOCTYPE html><html><head><meta charset='utf-8'><title>%s</title>"
            "<link rel='stylesheet' href='/portal.css'><script src='/jquery.js'></script>"
            "<script src='/portal.js'></script></head><body>%s<script>var DATA = %s;</script></body></html>"
            % (title, body, json.dumps(data, ensure_ascii=False)))


HOME = page("Ηλεκτρονικές Υπηρεσίες", (
    "<div id='terms'>" + nest(TERMS, "Αποδέχομαι τους όρους χρήσης") + "</div>"
    "<div class='credentials'><input type='text' placeholder='Όνομα χρήστη'>"
    "<input type='password' placeholder='Κωδικός'></div>"
    + nest(LOGIN, "Σύνδεση") + "<template id='panel'>" + nest(TILE, "Συνταγογράφηση") + "</template>"
    "<script>$(home);</script>"))


def save():
    tmp = state_path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(state, f, ensure_ascii=False, indent=1)
    os.replace(tmp, state_path)


def customer_text(afm):
    c = state["customers"].get(afm)
    return c and "%s - %s %s" % (afm, c["last"], c["first"])


def add_customer(body, user):
    afm, last, first = (body.get(k, "").strip() for k in ("afm", "last", "first"))
    if not re.fullmatch(r"\d{9}", afm):
        return {"error": "Το ΑΦΜ πρέπει να έχει 9 ψηφία."}
    if not last or not first:
        return {"error": "Συμπληρώστε επώνυμο και όνομα."}
    state["customers"][afm] = {"last": last, "first": first}
    save()
    return {"ok": True}


def add_prescription(body, user):
    """Finalizes (or, with an invoice, sells) the prescription once per draft; refuses an
    unregistered customer, no lines, or a line with an empty starred field."""
    done = [p for p in state["prescriptions"] if p["draft"] == body["draft"]]
    if done:
        return {"prescription": done[0]}
    afm = body["customer"].split(" - ")[0].strip()
    if body["customer"] != customer_text(afm):
        return {"error": "Ο πελάτης δεν είναι καταχωρημένος."}
    if not body["lines"]:
        return {"error": "Η συνταγή δεν έχει γραμμές."}
    for i, line in enumerate(body["lines"], 1):
        for label, value in line.items():
            if label.endswith("*") and not str(value).strip():
                return {"error": "Γραμμή %d: το πεδίο «%s» είναι υποχρεωτικό." % (i, label.rstrip(" *"))}
    p = {"number": "%07d" % state["next"], "user": user,
         "draft": body["draft"], "customer": body["customer"], "date": body["date"],
         "comments": body["comments"], "lines": body["lines"], "sold": bool(body.get("sale")),
         "invoice": body.get("sale"), "printed": False}
    state["next"] += 1
    state["prescriptions"].insert(0, p)
    save()
    return {"prescription": p}


def print_prescription(body, user):
    for p in state["prescriptions"]:
        if p["number"] == body["number"] and p["user"] == user:
            p["printed"] = True
            save()
            return {"ok": True}
    return {"error": "Δεν βρέθηκε η συνταγή."}


API = {"/api/customers": add_customer, "/api/prescriptions": add_prescription, "/api/print": print_prescription}


class Portal(BaseHTTPRequestHandler):
    def reply(self, code, body=b"", kind="text/html; charset=utf-8", headers=()):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def send_json(self, data, headers=()):
        self.reply(200, json.dumps(data, ensure_ascii=False).encode(), "application/json; charset=utf-8", headers)

    def user(self):
        cookie = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
        return sessions.get(cookie["sid"].value) if "sid" in cookie else None

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        if url.path == "/":
            self.reply(200, HOME.encode())
        elif url.path in ("/jquery.js", "/portal.js", "/portal.css"):
            path = JQUERY if url.path == "/jquery.js" else os.path.join(HERE, url.path[1:])
            with open(path, "rb") as f:
                kind = "text/css" if path.endswith(".css") else "application/javascript"
                self.reply(200, f.read(), kind + "; charset=utf-8")
        elif url.path == "/prescriber/":
            user = self.user()
            if not user or user != query.get("u"):
                self.reply(302, headers=[("Location", "/")])
                return
            with lock:
                rows = [p for p in state["prescriptions"] if p["user"] == user]
                self.reply(200, page("Συνταγογράφηση", "<script>$(prescriber);</script>", {
                    "user": user, "rows": rows, "crops": state["crops"], "substances": state["substances"]}).encode())
        elif url.path == "/api/customer":
            with lock:
                self.send_json({"text": customer_text(query.get("afm", "").strip())})
        else:
            self.reply(404, b"Not found")

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if self.path == "/api/login":
            if not body.get("user") or not body.get("password"):
                self.send_json({"error": "Συμπληρώστε όνομα χρήστη και κωδικό."})
                return
            sid = secrets.token_hex(16)
            sessions[sid] = body["user"]
            self.send_json({"ok": True}, [("Set-Cookie", "sid=%s; Path=/" % sid)])
        elif self.path in API and self.user():
            with lock:
                self.send_json(API[self.path](body, self.user()))
        else:
            self.reply(403, b"Forbidden")

    def log_message(self, fmt, *args):
        print("%s %s" % (self.address_string(), fmt % args), flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("state")
    parser.add_argument("--port", type=int, default=80)
    args = parser.parse_args()
    state_path = args.state
    with open(state_path if os.path.exists(state_path) else os.path.join(HERE, "seed.json"), encoding="utf-8") as f:
        state = json.load(f)
    save()
    ThreadingHTTPServer(("127.0.0.1", args.port), Portal).serve_forever()
