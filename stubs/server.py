#!/usr/bin/env python3
"""Stand-in for https://cylara.example, the maker's download server, which cannot be had here.

A static HTTPS file server: it serves the files of one folder on 127.0.0.1:443 and has no answer
of its own. Usage: server.py FOLDER CERTIFICATE KEY (start.sh calls it)."""
import functools
import http.server
import ssl
import sys

folder, certificate, key = sys.argv[1:4]
server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certificate, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Serving", folder, "as https://cylara.example/", flush=True)
server.serve_forever()
