#!/usr/bin/env python3
# Stand-in for the game's site (https://www.game-site.example) and its login
# server (play.game-site.example:9999). It points both names at 127.0.0.2 in
# /etc/hosts, trusts a self-signed certificate for the site (through
# update-ca-certificates, which hands it on to Mono), serves stubs/site over
# HTTPS on 127.0.0.2:443 and accepts connections on 127.0.0.2:9999, logging
# each request and connection to /tmp/darkeden-site.log. It returns once both
# are listening and does nothing when they already are.
import os, socket, ssl, subprocess, sys, threading, time
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

ADDRESS, LOG = "127.0.0.2", "/tmp/darkeden-site.log"
NAMES = "www.game-site.example play.game-site.example"
CERT = "/usr/local/share/ca-certificates/darkeden-site-stub.crt"
KEY = "/etc/ssl/private/darkeden-site-stub.key"
SITE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "site")


def log(line):
    with open(LOG, "a") as f:
        f.write(line + "\n")


def setup():
    with open("/etc/hosts") as f:
        if NAMES not in f.read():
            with open("/etc/hosts", "a") as f:
                f.write(ADDRESS + " " + NAMES + "\n")
    if not os.path.exists(CERT):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", KEY, "-out", CERT, "-subj", "/CN=www.game-site.example",
                        "-addext", "subjectAltName=DNS:www.game-site.example"], check=True, capture_output=True)
        subprocess.run(["update-ca-certificates"], check=True, capture_output=True)


class Page(SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=SITE, **kwargs)

    def log_message(self, format, *args):
        log("https " + (format % args))


def login_server():
    with socket.create_server((ADDRESS, 9999)) as server:
        while True:
            conn, peer = server.accept()
            log("9999 connection from %s:%d" % peer)
            conn.close()


def serve():
    web = ThreadingHTTPServer((ADDRESS, 443), Page)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    web.socket = context.wrap_socket(web.socket, server_side=True)
    threading.Thread(target=login_server, daemon=True).start()
    web.serve_forever()


def listening():
    try:
        socket.create_connection((ADDRESS, 9999), timeout=1).close()
        return True
    except OSError:
        return False


if __name__ == "__main__":
    if len(sys.argv) > 1 and sys.argv[1] == "--serve":
        serve()
    elif not listening():
        setup()
        subprocess.Popen([sys.executable, os.path.abspath(__file__), "--serve"], start_new_session=True,
                         stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=open(LOG, "a"))
        for _ in range(50):
            if listening():
                break
            time.sleep(0.1)
        else:
            sys.exit("the site stand-in did not start; see " + LOG)
