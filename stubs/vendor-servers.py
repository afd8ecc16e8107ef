#!/usr/bin/env python3
"""Stand-in for the vendor's two download servers, audit.vendor.example and mirror.vendor.example,
which can't be had here. Usage (as root): python3 stubs/vendor-servers.py FOLDER

Once: makes a self-signed certificate for both names, trusts it for Mono (cert-sync) and maps both
names to 127.0.0.1 in /etc/hosts. Then serves FOLDER over HTTPS on 127.0.0.1:443, each request from
the subfolder named by its Host header, so a part can be missing on one server and present on the
other.
"""
import http.server, os, ssl, subprocess, sys

NAMES = ("audit.vendor.example", "mirror.vendor.example")
CERT = "/usr/local/share/ca-certificates/vendor-example-stand-in.crt"
KEY = "/etc/ssl/private/vendor-example-stand-in.key"

if not os.path.exists(CERT):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-keyout", KEY,
                    "-out", CERT, "-subj", "/CN=" + NAMES[0], "-addext", "subjectAltName=" + ",".join("DNS:" + n for n in NAMES)],
                   check=True, capture_output=True)
    subprocess.run(["update-ca-certificates"], check=True, capture_output=True)
    subprocess.run(["cert-sync", "/etc/ssl/certs/ca-certificates.crt"], check=True, capture_output=True)
with open("/etc/hosts") as f:
    mapped = any(l.split()[1:] == list(NAMES) for l in f if l.startswith("127.0.0.1"))
if not mapped:
    with open("/etc/hosts", "a") as f:
        f.write("127.0.0.1 " + " ".join(NAMES) + "\n")


class PerHost(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        self.directory = os.path.join(root, os.path.basename(self.headers.get("Host", "").split(":")[0]))
        return super().translate_path(path)

    def log_message(self, format, *args):  # names the server asked, so a fallback to the mirror shows
        super().log_message(self.headers.get("Host", "-") + " " + format if getattr(self, "headers", None) else format, *args)


root = os.path.abspath(sys.argv[1])
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), PerHost)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving", root, "on https://127.0.0.1:443 for", ", ".join(NAMES), flush=True)
server.serve_forever()
