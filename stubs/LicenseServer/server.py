#!/usr/bin/env python3
"""Licence-server stand-in (not the product): HTTPS on this machine for license-server.example.
It refuses every request, activate, refresh, release and the preview path alike, with HTTP 403
and {"error": "license_invalid"}, and never hands out a lease. Each request is logged by method
and path. Arguments: certificate, key, request log."""
import http.server
import json
import ssl
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"error": "license_invalid"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = refuse

    def log_message(self, format, *args):
        with open(sys.argv[3], "a") as log:
            log.write(f"{self.command} {self.path}\n")


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Refuse)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
