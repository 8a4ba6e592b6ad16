#!/usr/bin/env python3
"""Small working replacement of the firmware and region web service that src/UgiServer.cs calls.

Not the real service: it serves the plain files beside it on 127.0.0.1, at the port given on the
command line (python3 server.py PORT), and the SDK is pointed at it with UGI_SERVER_URL.
  GET /firmware/info?channel=C      the updates of channel C, from C.json; 404 for another channel
  GET /firmware/update/NAME         the bytes of updates/NAME; 404 when there is none
  GET /firmware/regions?all=BOOL    regions.json; all=false leaves out the regions not approved
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CHANNELS = ("release", "development")


def read_json(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as f:
        return json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/firmware/info":
            channel = query.get("channel", [""])[0]
            if channel not in CHANNELS:
                return self.send(404)
            return self.send_json({"updates": read_json(channel + ".json")})
        if url.path.startswith("/firmware/update/"):
            name = os.path.basename(unquote(url.path[len("/firmware/update/"):]))
            path = os.path.join(HERE, "updates", name)
            if not name or not os.path.isfile(path):
                return self.send(404)
            with open(path, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        if url.path == "/firmware/regions":
            every = query.get("all", ["false"])[0] == "true"
            regions = [{k: v for k, v in r.items() if k != "approved"}
                       for r in read_json("regions.json") if every or r["approved"]]
            return self.send_json({"regions": regions})
        self.send(404)

    def send_json(self, value):
        self.send(200, json.dumps(value).encode("utf-8"), "application/json; charset=utf-8")

    def send(self, code, body=b"", content_type="text/plain"):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: server.py PORT")
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
