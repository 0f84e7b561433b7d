#!/usr/bin/env python3
"""Stand-in for Sentry's server: a small HTTP receiver on 127.0.0.1.

POST /api/PROJECT/envelope/ (gzip or plain, as the SDK sends it) is stored readable in a folder of
its own under --dir: the envelope's header (envelope.json), then per item its header
(N-TYPE.header.json) and its payload (N-TYPE.json, or an attachment under its own file name).
GET /api/0/ and any other GET answer 200, as NetworkHelper's reachability checks ask.
"""
import argparse
import gzip
import json
import os
import re
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
count = 0


def store(folder, body):
    global count
    header, _, rest = body.partition(b"\n")
    with lock:
        count += 1
        target = os.path.join(folder, "envelope-%04d" % count)
    os.makedirs(target)
    with open(os.path.join(target, "envelope.json"), "wb") as f:
        f.write(header)
    number = 0
    while rest.strip():
        line, _, rest = rest.partition(b"\n")
        item = json.loads(line)
        if "length" in item:
            payload, rest = rest[:item["length"]], rest[item["length"] + 1:]
        else:
            payload, _, rest = rest.partition(b"\n")
        number += 1
        name = "%d-%s" % (number, item.get("type", "item"))
        with open(os.path.join(target, name + ".header.json"), "wb") as f:
            f.write(line)
        filename = os.path.basename(item.get("filename", "").replace("\\", "/")) or name + ".json"
        with open(os.path.join(target, filename if "filename" in item else name + ".json"), "wb") as f:
            f.write(payload)
    return json.loads(header or b"{}").get("event_id", "")


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    return body
                body += chunk
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        self.reply(200, {})

    def do_POST(self):
        if not re.fullmatch(r"/api/\d+/envelope/?", self.path.split("?")[0]):
            return self.reply(404, {"detail": "not found"})
        body = self.read_body()
        if self.headers.get("Content-Encoding", "").lower() == "gzip":
            body = gzip.decompress(body)
        self.reply(200, {"id": store(self.server.folder, body)})

    def log_message(self, fmt, *args):
        print("sentry stand-in: " + fmt % args, flush=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--dir", default=os.path.expanduser("~/.config/sentry-standin"))
    args = parser.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.folder = args.dir
    print("sentry stand-in on http://127.0.0.1:%d, envelopes in %s" % (args.port, args.dir), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
