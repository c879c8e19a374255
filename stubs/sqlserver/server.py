#!/usr/bin/env python3
"""A stand-in for the dealer's SQL Server, which can't be had on these machines.

It speaks enough TDS 7.4 for the program's System.Data.SqlClient: PRELOGIN (no encryption),
LOGIN7 checked against the user, password and database it is started with, then SQL batches
and RPC calls of sp_executesql. Each statement runs for real in sqlite3 with its parameters
bound, on tables kept in a JSON state file (read before and written after every statement),
and the answer carries the row count it really changed. A three-part name DB.dbo.T names
table T of the login's database. No result sets, transactions or TLS.

usage: server.py STATE.json --user U --password P --database D [--port 1433]
"""
import argparse, json, os, re, socketserver, sqlite3, struct, threading

SP_EXECUTESQL = 10
CURCMD = {"SELECT": 0xC1, "INSERT": 0xC3, "DELETE": 0xC4, "UPDATE": 0xC5}
lock = threading.Lock()
args = None


def ucs2(s):
    return s.encode("utf-16-le")


def b_varchar(s):
    return bytes([len(s)]) + ucs2(s)


def token_error(number, state, cls, text):
    body = struct.pack("<iBB", number, state, cls) + struct.pack("<H", len(text)) + ucs2(text)
    body += b_varchar("sgeoponos-sqlserver") + b_varchar("") + struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def token_done(kind, status, cmd, count):
    return bytes([kind]) + struct.pack("<HHQ", status, cmd, count)


def token_envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def load():
    path = args.state if os.path.exists(args.state) else os.path.join(os.path.dirname(__file__), "seed.json")
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(tables):
    tmp = args.state + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(tables, f, ensure_ascii=False, indent=1)
    os.replace(tmp, args.state)


def run(sql, params):
    """Runs one statement on the state's tables; returns DONE's command and row count."""
    def name(m):
        if m.group(1) and m.group(1).lower() != args.database.lower():
            raise sqlite3.OperationalError("Database '%s' does not exist." % m.group(1))
        return m.group(2)
    sql = re.sub(r"\b(?:(\w+)\.)?dbo\.(\w+)", name, sql)
    with lock:
        tables = load()
        db = sqlite3.connect(":memory:")
        for table, rows in tables.items():
            cols = list(rows[0])
            kinds = ["INTEGER" if isinstance(rows[0][c], int) else "TEXT" for c in cols]
            db.execute("CREATE TABLE %s (%s)" % (table, ", ".join("%s %s" % ck for ck in zip(cols, kinds))))
            db.executemany("INSERT INTO %s VALUES (%s)" % (table, ",".join("?" * len(cols))),
                           [[r[c] for c in cols] for r in rows])
        count = db.execute(sql, params).rowcount
        for table, rows in tables.items():
            cur = db.execute("SELECT * FROM %s" % table)
            cols = [d[0] for d in cur.description]
            tables[table] = [dict(zip(cols, r)) for r in cur]
        save(tables)
        return CURCMD.get(sql.split(None, 1)[0].upper(), 0xC1), max(count, 0)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, nchars):
        return self.take(2 * nchars).decode("utf-16-le")

    def value(self):
        """One parameter's TYPE_INFO and value, as a Python value."""
        kind = self.unpack("B")
        if kind == 0x26:                      # INTN
            self.unpack("B")
            n = self.unpack("B")
            return int.from_bytes(self.take(n), "little", signed=True) if n else None
        if kind in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR, NCHAR, BIGVARCHAR, BIGCHAR
            maxlen = self.unpack("<H")
            self.take(5)                      # collation
            encoding = "utf-16-le" if kind in (0xE7, 0xEF) else "cp1253"
            if maxlen == 0xFFFF:              # (max): partially length-prefixed
                if self.unpack("<Q") == 0xFFFFFFFFFFFFFFFF:
                    return None
                data = b""
                while True:
                    n = self.unpack("<I")
                    if n == 0:
                        return data.decode(encoding)
                    data += self.take(n)
            n = self.unpack("<H")
            return None if n == 0xFFFF else self.take(n).decode(encoding)
        raise ValueError("parameter type 0x%02X is not supported" % kind)


class Session(socketserver.BaseRequestHandler):
    def receive(self):
        kind, data = None, b""
        while True:
            head = self.recv_exact(8)
            if not head:
                return None, None
            kind, status, length = struct.unpack(">BBH", head[:4])
            data += self.recv_exact(length - 8)
            if status & 1:
                return kind, data

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return b""
            data += chunk
        return data

    def send(self, kind, data):
        size = 4096 - 8
        chunks = [data[i:i + size] for i in range(0, len(data), size)] or [b""]
        for i, chunk in enumerate(chunks):
            status = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack(">BBHHBB", kind, status, len(chunk) + 8, 0, i + 1, 0) + chunk)

    def handle(self):
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(4, self.prelogin())
            elif kind == 0x10:
                reply, ok = self.login(data)
                self.send(4, reply)
                if not ok:
                    return
            elif kind in (0x01, 0x03):
                self.send(4, self.command(kind, data))
            elif kind == 0x06:
                self.send(4, token_done(0xFD, 0x20, 0, 0))
            else:
                self.send(4, token_error(40000, 1, 16, "Request type %d is not supported." % kind)
                          + token_done(0xFD, 0x02, 0, 0))

    def prelogin(self):
        options = [(0x00, bytes([16, 0, 0, 0, 0, 0])),   # VERSION
                   (0x01, b"\x02"),                       # ENCRYPTION: not supported
                   (0x02, b"\x00"),                       # INSTOPT: instance accepted
                   (0x04, b"\x00")]                       # MARS: off
        offset = 5 * len(options) + 1
        head, body = b"", b""
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return head + b"\xFF" + body

    def login(self, data):
        def field(at):
            offset, nchars = struct.unpack_from("<HH", data, at)
            return data[offset:offset + 2 * nchars]
        user = field(40).decode("utf-16-le")
        # LOGIN7 scrambles the password (nibbles swapped, then XOR 0xA5); undo both.
        password = bytes(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or args.database
        if user != args.user or password != args.password:
            return token_error(18456, 1, 14, "Login failed for user '%s'." % user) + token_done(0xFD, 0x02, 0, 0), False
        if database.lower() != args.database.lower():
            text = "Cannot open database \"%s\" requested by the login. The login failed." % database
            return token_error(4060, 1, 11, text) + token_done(0xFD, 0x02, 0, 0), False
        ack = b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("Microsoft SQL Server") + bytes([16, 0, 0, 0])
        reply = token_envchange(1, b_varchar(database), b_varchar("master"))
        reply += token_envchange(7, b"\x05" + bytes([0x09, 0x04, 0xD0, 0x00, 0x34]), b"\x00")
        reply += b"\xAD" + struct.pack("<H", len(ack)) + ack
        return reply + token_done(0xFD, 0, 0, 0), True

    def command(self, kind, data):
        r = Reader(data)
        r.take(r.unpack("<I") - 4)              # ALL_HEADERS
        try:
            if kind == 0x01:
                return token_done(0xFD, 0x10, *run(r.text((len(data) - r.pos) // 2), {}))
            namelen = r.unpack("<H")
            proc = r.unpack("<H") if namelen == 0xFFFF else r.text(namelen)
            if proc not in (SP_EXECUTESQL, "sp_executesql"):
                raise ValueError("Could not find stored procedure '%s'." % proc)
            r.unpack("<H")                      # option flags
            values = []
            while r.pos < len(data):
                name = r.text(r.unpack("B"))
                r.unpack("B")                   # status flags
                values.append((name.lstrip("@"), r.value()))
            return (token_done(0xFF, 0x11, *run(values[0][1], dict(values[2:]))) + b"\x79" + struct.pack("<i", 0)
                    + token_done(0xFE, 0, 0xE0, 0))
        except (sqlite3.Error, ValueError) as e:
            return token_error(50000, 1, 16, str(e)) + token_done(0xFD, 0x02, 0, 0)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("state")
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--database", required=True)
    parser.add_argument("--port", type=int, default=1433)
    args = parser.parse_args()
    if not os.path.exists(args.state):
        save(load())
    Server(("127.0.0.1", args.port), Session).serve_forever()
