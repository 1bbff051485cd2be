#!/usr/bin/env python3
"""Stand-in for the outage schedule server: serves feed.json (beside this file) over HTTP on
127.0.0.1 at any path, with "today" set to the current date, so its outages stay upcoming.
Usage: python3 feed.py [PORT]   (default 8080)"""
import datetime, http.server, json, os, sys

FEED = os.path.join(os.path.dirname(os.path.abspath(__file__)), "feed.json")

class Feed(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        with open(FEED, encoding="utf-8") as f:
            data = json.load(f)
        data["today"] = datetime.date.today().isoformat()
        body = json.dumps(data).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
http.server.ThreadingHTTPServer(("127.0.0.1", port), Feed).serve_forever()
