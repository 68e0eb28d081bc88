# Stand-in for the server of the Overwatch region list, which can't be had here: serves REGIONS on
# 127.0.0.1 at /dropship/ips.json, in the shape that OverwatchPage reads, and 404 for every other
# path. The port is the first argument, 8080 when none is given. Every address is taken from the
# documentation ranges, so blocking them touches no real server.
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REGIONS = {"servers": {"overwatch": [
    {"title": "Netherlands", "bit": 1, "block": "192.0.2.0/26,192.0.2.64"},
    {"title": "Finland 2", "bit": 2, "block": "192.0.2.128/26"},
    {"title": "Bahrain", "bit": 4, "block": "198.51.100.0/25,198.51.100.200"},
    {"title": "Saudi Arabia", "bit": 8, "block": "198.51.100.128/26"},
    {"title": "US Central", "bit": 16, "block": "203.0.113.0/25"},
    {"title": "Japan", "bit": 32, "block": "203.0.113.128/26,203.0.113.250"},
]}}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/dropship/ips.json":
            self.send_error(404)
            return
        body = json.dumps(REGIONS).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
