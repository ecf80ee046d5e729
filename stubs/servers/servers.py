#!/usr/bin/python3
"""Stand-ins for the servers ResSync talks to, all on 127.0.0.1, for runs and tests here.

- SMTP with STARTTLS and AUTH LOGIN (aiosmtpd, Debian's python3-aiosmtpd): every message is kept
  as an .eml file in <spool>/mail/.
- POP3 over TLS serving those messages back (USER, PASS, STAT, LIST, RETR, QUIT).
- HTTP: an AI chat endpoint (/ai/chat/completions, OpenAI shape) and a review gateway
  (/gw/review); their verdict is worked out from the text they are sent. /feedback keeps what
  FeedbackSubmitter posts in <spool>/feedback/. Other stand-ins register more routes (ROUTES).

Usage: servers.py SPOOL CERT KEY  (ports from SMTP_PORT, POP3_PORT, HTTP_PORT; login from
MAIL_USER / MAIL_PASS; AI key from AI_KEY; RESSYNC_WATCH_PID ends them with that process).
"""
import asyncio, email, email.policy, json, os, re, socketserver, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

SPOOL, CERT, KEY = sys.argv[1], sys.argv[2], sys.argv[3]
SMTP_PORT = int(os.environ.get("SMTP_PORT", "18025"))
POP3_PORT = int(os.environ.get("POP3_PORT", "18995"))
HTTP_PORT = int(os.environ.get("HTTP_PORT", "18080"))
USER = os.environ.get("MAIL_USER", "box@example.com")
PASS = os.environ.get("MAIL_PASS", "secret")
AI_KEY = os.environ.get("AI_KEY", "standin-key")
MAILDIR = os.path.join(SPOOL, "mail")
os.makedirs(MAILDIR, exist_ok=True)
lock = threading.Lock()


def tls_context():
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    # Mono's SmtpClient offers TLS 1.0 only.
    ctx.minimum_version = ssl.TLSVersion.MINIMUM_SUPPORTED
    ctx.set_ciphers("DEFAULT:@SECLEVEL=0")
    ctx.load_cert_chain(CERT, KEY)
    return ctx


def messages():
    return sorted(f for f in os.listdir(MAILDIR) if f.endswith(".eml"))


# ---------------- SMTP ----------------
class Store:
    async def handle_DATA(self, server, session, envelope):
        with lock:
            name = os.path.join(MAILDIR, "%06d.eml" % (len(messages()) + 1))
            with open(name, "wb") as f:
                f.write(b"X-Envelope-To: " + ", ".join(envelope.rcpt_tos).encode() + b"\r\n")
                f.write(envelope.original_content)
        return "250 OK"


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = auth_data.login.decode() == USER and auth_data.password.decode() == PASS
    return AuthResult(success=ok)


# ---------------- POP3S ----------------
class Pop3(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("+OK stand-in POP3 ready")
        user, authed = None, False
        for raw in self.rfile:
            cmd, _, arg = raw.decode("utf-8", "replace").strip().partition(" ")
            cmd = cmd.upper()
            files = messages()
            if cmd == "USER":
                user = arg; self.reply("+OK")
            elif cmd == "PASS":
                authed = user == USER and arg == PASS
                self.reply("+OK logged in" if authed else "-ERR bad login")
            elif cmd == "QUIT":
                self.reply("+OK bye"); return
            elif not authed:
                self.reply("-ERR log in first")
            elif cmd == "STAT":
                self.reply("+OK %d %d" % (len(files), sum(os.path.getsize(os.path.join(MAILDIR, f)) for f in files)))
            elif cmd == "LIST":
                self.reply("+OK %d messages" % len(files))
                for i, f in enumerate(files, 1):
                    self.reply("%d %d" % (i, os.path.getsize(os.path.join(MAILDIR, f))))
                self.reply(".")
            elif cmd == "RETR" and arg.isdigit() and 1 <= int(arg) <= len(files):
                data = open(os.path.join(MAILDIR, files[int(arg) - 1]), "rb").read()
                self.reply("+OK")
                for line in data.split(b"\n"):
                    line = line.rstrip(b"\r")
                    self.wfile.write((b"." + line if line.startswith(b".") else line) + b"\r\n")
                self.reply(".")
            else:
                self.reply("-ERR unknown command")


class Pop3Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

    def get_request(self):
        sock, addr = super().get_request()
        return tls_context().wrap_socket(sock, server_side=True), addr


# ---------------- screening ----------------
ADS = ["加群", "加微信", "加qq", "代练", "代打", "免费领", "刷单", "博彩", "赌博", "http://", "https://", "www.", "casino", "promo code", "buy now", "discount"]
ABUSE = ["傻逼", "垃圾软件", "idiot", "stupid", "f*ck", "fuck"]


def judge(title, content):
    """Verdict from the text: (useful, category, summary)."""
    text = ((title or "") + " " + (content or "")).strip()
    low = text.lower()
    if sum(c.isalnum() for c in text) < 3:
        return False, "spam", "内容过短"
    if re.search(r"(.)\1{11,}", text):
        return False, "spam", "无意义重复内容"
    if any(a in low for a in ADS):
        return False, "spam", "疑似广告推广"
    if any(a in low for a in ABUSE) and len(low) < 80:
        return False, "abuse", "辱骂内容"
    cat = "other"
    for c, words in (("bug", ["崩溃", "闪退", "报错", "失败", "bug", "crash", "error", "fail", "black screen", "黑屏"]),
                     ("suggestion", ["建议", "希望", "增加", "suggest", "please add", "feature", "would be nice"]),
                     ("question", ["怎么", "如何", "为什么", "how", "why", "?", "？"])):
        if any(w in low for w in words):
            cat = c
            break
    flat = " ".join(text.split())
    return True, cat, flat[:40]


# ---------------- HTTP ----------------
ROUTES = {}  # (method, path prefix) -> handler(req, body) -> (status, content type, bytes)


def ai_chat(req, body):
    if req.headers.get("Authorization") != "Bearer " + AI_KEY:
        return 401, "application/json", b'{"error":{"message":"invalid api key"}}'
    msgs = json.loads(body)["messages"]
    user = msgs[-1]["content"]
    m = re.match(r"标题：(.*?)\n内容：\n(.*)", user, re.S)
    title, content = (m.group(1), m.group(2)) if m else ("", user)
    if title == "(无)":
        title = ""
    useful, cat, summary = judge(title, content)
    answer = "VERDICT: %s\nCATEGORY: %s\nSUMMARY: %s" % ("USEFUL" if useful else "USELESS", cat, summary)
    reply = {"id": "standin", "object": "chat.completion", "model": json.loads(body).get("model", ""),
             "choices": [{"index": 0, "message": {"role": "assistant", "content": answer}, "finish_reason": "stop"}]}
    return 200, "application/json", json.dumps(reply, ensure_ascii=False).encode()


def gateway(req, body):
    d = json.loads(body)
    if d.get("token") != "ressync-v1":
        return 403, "application/json", b'{"judged":false,"error":"bad token"}'
    useful, cat, summary = judge(d.get("title"), d.get("content"))
    out = {"judged": True, "useful": useful, "category": cat, "summary": summary}
    return 200, "application/json", json.dumps(out, ensure_ascii=False).encode()


def feedback(req, body):
    msg = email.message_from_bytes(b"Content-Type: " + req.headers["Content-Type"].encode() + b"\r\n\r\n" + body,
                                   policy=email.policy.HTTP)
    fields, files = {}, []
    for part in msg.iter_parts():
        name = part.get_param("name", header="content-disposition")
        if part.get_filename():
            files.append((part.get_filename(), part.get_payload(decode=True)))
        elif name:
            fields[name] = part.get_payload(decode=True).decode("utf-8")
    if fields.get("token") != "ressync-v1" or len(fields.get("content", "").strip()) < 3:
        return 400, "text/plain; charset=utf-8", "反馈内容无效".encode()
    with lock:
        base = os.path.join(SPOOL, "feedback")
        os.makedirs(base, exist_ok=True)
        d = os.path.join(base, "%06d" % (len(os.listdir(base)) + 1))
        os.makedirs(d)
        useful, cat, summary = judge(fields.get("title"), fields.get("content"))
        fields.update(useful=useful, category=cat, files=[n for n, _ in files])
        json.dump(fields, open(os.path.join(d, "feedback.json"), "w"), ensure_ascii=False)
        for n, data in files:
            open(os.path.join(d, os.path.basename(n)), "wb").write(data)
    return 200, "text/plain", b"ok"


ROUTES[("POST", "/ai/chat/completions")] = ai_chat
ROUTES[("POST", "/gw/review")] = gateway
ROUTES[("POST", "/feedback")] = feedback


class Http(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"

    def route(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        path = self.path.split("?")[0]
        best = None
        for (m, prefix), fn in ROUTES.items():
            if m == method and path.startswith(prefix) and (best is None or len(prefix) > len(best[0])):
                best = (prefix, fn)
        try:
            status, ctype, data = best[1](self, body) if best else (404, "text/plain", b"not found")
        except Exception as e:  # a malformed request is the client's fault
            status, ctype, data = 400, "text/plain", str(e).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def log_message(self, *a):
        pass


def watch_parent(pid):
    """Exits with the process that started the run (RESSYNC_WATCH_PID), so a killed test run leaves nothing behind."""
    import time
    while True:
        try:
            os.kill(pid, 0)
        except OSError:
            os._exit(0)
        time.sleep(1)


def main():
    if os.environ.get("RESSYNC_WATCH_PID"):
        threading.Thread(target=watch_parent, args=(int(os.environ["RESSYNC_WATCH_PID"]),), daemon=True).start()
    for extra in sys.argv[4:]:  # more stand-ins: python files that add to ROUTES
        src = open(extra, encoding="utf-8").read()
        exec(compile(src, extra, "exec"), {"ROUTES": ROUTES, "SPOOL": SPOOL, "HTTP_PORT": HTTP_PORT, "__name__": "standin", "__file__": os.path.abspath(extra)})
    smtp = Controller(Store(), hostname="127.0.0.1", port=SMTP_PORT, tls_context=tls_context(),
                      require_starttls=True, authenticator=authenticate, auth_require_tls=True,
                      server_hostname="localhost")
    smtp.start()
    pop = Pop3Server(("127.0.0.1", POP3_PORT), Pop3)
    threading.Thread(target=pop.serve_forever, daemon=True).start()
    http = ThreadingHTTPServer(("127.0.0.1", HTTP_PORT), Http)
    print("ready", flush=True)
    http.serve_forever()


if __name__ == "__main__":
    main()
