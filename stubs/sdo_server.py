#!/usr/bin/env python3
# Stand-in for the SDO image server, which can't be reached here. The program reaches it as its HTTP
# proxy (http_proxy), so each request carries the whole URL: only the URL's path is mapped into the
# folder, and a missing file answers 404.
# Usage: sdo_server.py [port, default 8080] [folder, default sdo/ beside this file]
import functools, http.server, os, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "sdo")
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
