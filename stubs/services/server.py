#!/usr/bin/env python3
"""Stand-in for the maker's support services, which can't be had: one HTTP server on 127.0.0.1.

    python3 server.py PORT DATA_FOLDER

/upload    GET ?session=S gives the stored size of the session's file, GET ?session=S&hash=md5 its MD5;
           POST ?session=S&offset=N stores the body at offset N (N beyond the stored size: 409).
           Files are kept as DATA_FOLDER/uploads/S.
/record    POST form: keeps the case record as a line of records.txt and answers its new case ID.
/tracking, /launch
           POST form: keeps the record as a line of tracking.txt or launch.txt and answers OK.
/entitlement
           POST form: refuses every licence.
"""
import hashlib
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT, DATA = int(sys.argv[1]), sys.argv[2]
UPLOADS = os.path.join(DATA, "uploads")
os.makedirs(UPLOADS, exist_ok=True)
lock = threading.Lock()


class Services(BaseHTTPRequestHandler):
    def answer(self, code, text):
        body = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def upload_file(self, query):
        session = query.get("session", [""])[0]
        if not session or "/" in session or session.startswith("."):
            return None
        return os.path.join(UPLOADS, session)

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        path = self.upload_file(query)
        if url.path != "/upload" or path is None:
            return self.answer(404, "not found")
        with lock:
            data = open(path, "rb").read() if os.path.exists(path) else b""
        self.answer(200, hashlib.md5(data).hexdigest() if "hash" in query else str(len(data)))

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if url.path == "/upload":
            return self.store_chunk(parse_qs(url.query), body)
        form = {k: v[0] for k, v in parse_qs(body.decode(), keep_blank_values=True).items()}
        line = "; ".join(f"{k}={v}" for k, v in form.items())
        with lock:
            if url.path == "/record":
                records = os.path.join(DATA, "records.txt")
                case_id = str(100001 + (sum(1 for _ in open(records)) if os.path.exists(records) else 0))
                self.keep("records.txt", f"CaseID={case_id}; {line}")
                return self.answer(200, case_id)
            if url.path in ("/tracking", "/launch"):
                self.keep(url.path[1:] + ".txt", line)
                return self.answer(200, "OK")
        if url.path == "/entitlement":
            return self.answer(200, "IsValid=false\nMessage=This QuickBooks licence has no active support plan.")
        self.answer(404, "not found")

    def store_chunk(self, query, body):
        path = self.upload_file(query)
        offset = int(query.get("offset", ["0"])[0])
        if path is None:
            return self.answer(400, "no session")
        with lock:
            size = os.path.getsize(path) if os.path.exists(path) else 0
            if offset > size:
                return self.answer(409, str(size))
            with open(path, "r+b" if size else "wb") as f:
                f.truncate(offset)
                f.seek(offset)
                f.write(body)
        self.answer(200, str(offset + len(body)))

    def keep(self, name, line):
        with open(os.path.join(DATA, name), "a") as f:
            f.write(line.replace("\n", " ") + "\n")


print(f"Services stand-in on 127.0.0.1:{PORT}, keeping what it receives in {DATA}", flush=True)
ThreadingHTTPServer(("127.0.0.1", PORT), Services).serve_forever()
