#!/usr/bin/env python3
"""Licence-check server stand-in: listens on 127.0.0.1 and refuses every request (HTTP 403).

Usage: python3 stubs/license-server/server.py PORT
Point the launcher at it with IPSFM_LICENSE_CHECK_URL=http://127.0.0.1:PORT/license/check.php
"""
import http.server
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        body = b'{"error":"licence check refused"}'
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_HEAD = refuse

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
