#!/usr/bin/env python3
"""Stand-in for Go/No-Go's update feed (not the product's server).

Answers every GET on 127.0.0.1 with {"version": VERSION, "url": URL}, the latest version and
download address given on the command line, and prints the port it listens on.
Usage: python3 update_server.py PORT VERSION URL    (PORT 0 picks a free port)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, version, url = int(sys.argv[1]), sys.argv[2], sys.argv[3]
body = json.dumps({"version": version, "url": url}).encode()


class Feed(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", port), Feed)
print(server.server_port, flush=True)
server.serve_forever()
