#!/usr/bin/env python3
"""Stand-in for the outside services that the connectors call (api.flightstats.com, api.monday.com, ...).

It listens on 127.0.0.1 as an HTTP proxy. On "CONNECT host:443" it answers 200, wraps the socket in
TLS with a certificate for every stand-in host, signed by a throwaway CA, and serves the requests that
come through the tunnel with the module of stubs/services/ that stands in for that host. Each module
answers from its data file in stubs/data/. At start the CA and the certificate are made with openssl
into stubs/.certs/ (git-ignored) when missing, and the CA is trusted for Mono with cert-sync.

Usage: python3 stubs/standin.py [port]   (default 3128)
"""
import datetime
import http.server
import importlib
import json
import os
import re
import socketserver
import ssl
import struct
import subprocess
import sys
import urllib.parse
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))
CERTS = os.path.join(HERE, ".certs")
sys.path.insert(0, HERE)

# host -> module of stubs/services that stands in for it
SERVICES = {
    "api.flightstats.com": "flightstats",
    "api.opentransportdata.swiss": "ojp",
    "api.monday.com": "monday",
    "graph.facebook.com": "facebook",
    "graph.workplace.com": "workplace",
    "api.twitter.com": "twitter",
    "login.microsoftonline.com": "microsoft_login",
    "graph.microsoft.com": "graph",
    "www.yammer.com": "yammer",
    "www.googleapis.com": "google",
    "sheets.googleapis.com": "google",
    "api.powerbi.com": "powerbi",
}
TODAY = datetime.date.today()


def load_data(name):
    """The data file stubs/data/NAME.json, with {today}, {today+N} and {today-N} made into dates and
    {weekday+N} into the lower-case name of that day's weekday."""
    with open(os.path.join(HERE, "data", name + ".json"), encoding="utf-8") as f:
        text = f.read()
    day = lambda m: TODAY + datetime.timedelta(days=int(m.group(1) or 0))
    text = re.sub(r"\{today([+-]\d+)?\}", lambda m: day(m).isoformat(), text)
    text = re.sub(r"\{weekday([+-]\d+)?\}", lambda m: day(m).strftime("%A").lower(), text)
    return json.loads(text)


def png(width=4, height=4, rgb=(40, 120, 200)):
    """A small PNG of one colour."""
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(rgb) * width for _ in range(height))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def cell_range(address):
    """The zero-based first column, first row, last column and last row of an A1 range such as
    "B2:D40", or None when it is not one."""
    match = re.fullmatch(r"([A-Za-z]+)(\d+):([A-Za-z]+)(\d+)", address)
    if not match:
        return None
    column = lambda letters: sum((ord(c) - 64) * 26 ** i for i, c in enumerate(reversed(letters.upper()))) - 1
    return column(match.group(1)), int(match.group(2)) - 1, column(match.group(3)), int(match.group(4)) - 1


class Request:
    def __init__(self, host, method, target, headers, body):
        url = urllib.parse.urlsplit(target)
        self.host, self.method, self.headers, self.body = host, method, headers, body
        self.path = urllib.parse.unquote(url.path)
        self.query = {k: v[-1] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}

    def text(self):
        return self.body.decode("utf-8", "replace")

    def json(self):
        return json.loads(self.body or b"{}")

    def form(self):
        return {k: v[-1] for k, v in urllib.parse.parse_qs(self.text(), keep_blank_values=True).items()}

    def bearer(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:] if auth.startswith("Bearer ") else self.query.get("access_token", "")


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None
    tls = None  # the server's TLS context, made once at start

    def log_message(self, fmt, *args):
        sys.stderr.write("standin: %s %s\n" % (self.tunnel_host or "", fmt % args))

    def do_CONNECT(self):
        host = self.path.split(":")[0]
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = self.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tunnel_host = host
        self.close_connection = False

    def serve(self):
        if self.tunnel_host:
            host, target = self.tunnel_host, self.path
        else:
            url = urllib.parse.urlsplit(self.path)
            host, target = url.hostname, url.path + ("?" + url.query if url.query else "")
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        request = Request(host, self.command, target, self.headers, body)
        if request.path.lower().endswith((".png", ".jpg", ".jpeg", ".gif")) or request.path.startswith("/media/"):
            status, kind, answer = 200, "image/png", png()
        elif host in SERVICES:
            status, kind, answer = importlib.import_module("services." + SERVICES[host]).handle(request)
        else:
            status, kind, answer = 502, "text/plain", "no stand-in for " + str(host)
        if isinstance(answer, (dict, list)):
            answer = json.dumps(answer)
        if isinstance(answer, str):
            answer = answer.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)
        self.wfile.flush()

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = serve


def make_certificates():
    """A throwaway CA and a server certificate for every stand-in host, trusted for Mono."""
    os.makedirs(CERTS, exist_ok=True)
    run = lambda *args: subprocess.run(["openssl", *args], cwd=CERTS, check=True, capture_output=True)
    if not os.path.exists(os.path.join(CERTS, "ca.crt")):
        # A name of its own, so that the CA of another checkout, trusted before, is never taken for it.
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=Stand-in CA " + os.urandom(6).hex(),
            "-keyout", "ca.key", "-out", "ca.crt")
    extensions = "subjectAltName=" + ",".join("DNS:" + h for h in SERVICES) + "\nextendedKeyUsage=serverAuth\n"
    path = os.path.join(CERTS, "ext.cnf")
    if not os.path.exists(os.path.join(CERTS, "server.crt")) or open(path).read() != extensions:
        with open(path, "w") as f:
            f.write(extensions)
        run("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=stand-in", "-keyout", "server.key", "-out", "server.csr")
        run("x509", "-req", "-in", "server.csr", "-CA", "ca.crt", "-CAkey", "ca.key", "-CAcreateserial", "-days", "825",
            "-extfile", "ext.cnf", "-out", "server.crt")
    subprocess.run(["cert-sync", "--quiet", "--user", os.path.join(CERTS, "ca.crt")], check=True)


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    sys.modules["standin"] = sys.modules["__main__"]
    make_certificates()
    Handler.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    Handler.tls.load_cert_chain(os.path.join(CERTS, "server.crt"), os.path.join(CERTS, "server.key"))
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 3128
    print("stand-in services on 127.0.0.1:%d" % port, flush=True)
    Server(("127.0.0.1", port), Handler).serve_forever()
