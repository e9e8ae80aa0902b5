#!/bin/bash
# Starts the stand-in for the program's HTTPS hosts (stubs/server.py) on 127.0.0.1:443: points
# the host names at this machine in /etc/hosts, issues a TLS certificate for them under the local
# test CA (trusted by the system and Mono stores, see local-ca.sh) and serves the test payload as
# the installer. Needs root. Requests are logged to $OBNOLIN_STUB_DIR/server.log.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
. "$here/local-ca.sh"
hosts="download.obnolin.example telemetry.example app.example staging.app.example"
for name in $hosts; do
  grep -q "^127.0.0.1[[:space:]]\+$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
issue server "/CN=download.obnolin.example" \
  "subjectAltName=$(for name in $hosts; do printf 'DNS:%s,' "$name"; done | sed 's/,$//')\nextendedKeyUsage=serverAuth"
[ -f "$STUB_DIR/payload-signed.exe" ] || bash "$here/make-test-payload.sh" >/dev/null
exec python3 "$here/server.py" "$STUB_DIR/payload-signed.exe" "$STUB_DIR/server.pem" \
  "$STUB_DIR/server.key" "$STUB_DIR/server.log"
