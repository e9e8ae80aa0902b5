#!/usr/bin/env python3
"""Stand-in for the program's HTTPS hosts, served at 127.0.0.1:443 (see stubs/start-server.sh):
  download.obnolin.example   GET the release manifest latest.json and the installer it names
                             (with Range for resume); the manifest is signed by a local key, not
                             the publisher's, so the program refuses it at its signature check
  telemetry.example          POST /v2/telemetry/events, answered with a durable receipt
  app.example, staging.app.example
                             POST /api/events/install-success, answered with an accepted receipt
Every request (method, host, path, headers, body) is appended as one JSON line to the log file.
Usage: server.py INSTALLER CERT KEY LOG"""
import base64, hashlib, http.server, json, ssl, subprocess, sys, uuid

INSTALLER, CERT, KEY, LOG = sys.argv[1:5]
VERSION, BUILD = "0.5.0", "135"
MANIFEST_PATH = "/obnolin/production/stable/win/latest.json"
INSTALLER_PATH = "/download/production/stable/win/x64/installer/%s/%s" % (VERSION, BUILD)


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def manifest():
    with open(INSTALLER, "rb") as f:
        data = f.read()
    fields = {"schemaVersion": 2, "platform": "windows", "arch": "x64", "version": VERSION,
              "buildNumber": BUILD, "url": "https://download.obnolin.example" + INSTALLER_PATH,
              "size": len(data), "sha256": hashlib.sha256(data).hexdigest(), "publisher": "Synenex LLC",
              "environment": "production", "appId": "ai.obnolin", "minimumWindowsVersion": "10.0"}
    payload = json.dumps(fields, separators=(",", ":")).encode()
    # Signed with the stand-in's own TLS key: a real RSA signature that the fixed key refuses.
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY], input=payload,
                               capture_output=True, check=True).stdout
    document = dict(fields, signatureAlgorithm="RSA-3072-SHA256-PKCS1-v1_5",
                    signedPayload=b64url(payload), signature=base64.b64encode(signature).decode())
    return json.dumps(document).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def log_request_body(self, body):
        entry = {"method": self.command, "host": self.headers.get("Host"), "path": self.path,
                 "headers": dict(self.headers), "body": body.decode("utf-8", "replace")}
        with open(LOG, "a") as log:
            log.write(json.dumps(entry) + "\n")

    def reply(self, status, body=b"", content_type="application/json", headers=()):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_GET(self):
        self.log_request_body(b"")
        if self.path == MANIFEST_PATH:
            return self.reply(200, manifest())
        if self.path != INSTALLER_PATH:
            return self.reply(404, b'{"error":"not_found"}')
        with open(INSTALLER, "rb") as f:
            data = f.read()
        ranged = self.headers.get("Range", "")
        if ranged.startswith("bytes=") and ranged[6:].split("-")[0].isdigit():
            start = int(ranged[6:].split("-")[0])
            if start >= len(data):
                return self.reply(416, b"", headers=[("Content-Range", "bytes */%d" % len(data))])
            return self.reply(206, data[start:], "application/octet-stream",
                              [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data))),
                               ("Accept-Ranges", "bytes")])
        return self.reply(200, data, "application/octet-stream", [("Accept-Ranges", "bytes")])

    do_HEAD = do_GET

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        self.log_request_body(body)
        try:
            record = json.loads(body)
            if not isinstance(record, dict):
                raise ValueError("not an object")
        except ValueError:
            return self.reply(400, b'{"error":"malformed_body"}')
        if self.path == "/v2/telemetry/events" and isinstance(record.get("event_id"), str):
            return self.reply(202, json.dumps({"receipt": "durably_received", "accepted": True,
                                               "event_id": record["event_id"]}).encode())
        if self.path == "/api/events/install-success" and isinstance(record.get("cid"), str):
            return self.reply(202, json.dumps({"accepted": True, "event_id": str(uuid.uuid4()),
                                               "duplicate": False, "status": "pending"}).encode())
        return self.reply(422 if self.path in ("/v2/telemetry/events", "/api/events/install-success") else 404,
                          b'{"error":"rejected"}')


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("stand-in server on https://127.0.0.1:443, log " + LOG, flush=True)
server.serve_forever()
