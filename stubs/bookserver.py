#!/usr/bin/env python3
"""Stand-in for DlMan's book server, on 127.0.0.1:8080, serving the test data folder named first:
GET /login?id=&pw=  200, or 403 for a pair not in users.txt (id TAB password)
GET /books?id=      the lines "book_id TAB title" of that id in books.txt (id TAB book_id TAB title);
                    403 for an id not in users.txt
GET /books/<book_id>.zip   the folder books/<book_id> zipped on the fly; 404 if there is none"""
import io, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

data = sys.argv[1]


def rows(name):
    with open(os.path.join(data, name), encoding="utf-8") as f:
        return [line.rstrip("\n").split("\t") for line in f if line.strip()]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        users = dict(rows("users.txt"))
        known = query.get("id") in users
        if url.path == "/login":
            return self.reply(200 if known and users[query["id"]] == query.get("pw") else 403)
        if url.path == "/books":
            lines = "".join(f"{r[1]}\t{r[2]}\n" for r in rows("books.txt") if r[0] == query.get("id"))
            return self.reply(200, lines.encode()) if known else self.reply(403)
        folder = os.path.join(data, "books", os.path.basename(url.path)[:-len(".zip")])
        if not (url.path.startswith("/books/") and url.path.endswith(".zip") and os.path.isdir(folder)):
            return self.reply(404)
        zipped = io.BytesIO()
        with zipfile.ZipFile(zipped, "w") as z:
            for root, _, files in os.walk(folder):
                for name in files:
                    path = os.path.join(root, name)
                    z.write(path, os.path.relpath(path, folder))
        self.reply(200, zipped.getvalue())

    def reply(self, code, body=b""):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", 8080), Handler).serve_forever()
