# Stand-in for a public certificate authority: a local test CA that this machine trusts, so the
# stand-ins in stubs/ can sign code (wintrust) and serve TLS (server.py) under it.
# Sourced by the scripts beside it; needs root to add the CA to the system and Mono trust stores.
STUB_DIR=${OBNOLIN_STUB_DIR:-/tmp/obnolin-stubs}
mkdir -p "$STUB_DIR"
if [ ! -f "$STUB_DIR/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=ObnoLin Local Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$STUB_DIR/ca.key" -out "$STUB_DIR/ca.pem" 2>/dev/null
  cp "$STUB_DIR/ca.pem" /usr/local/share/ca-certificates/obnolin-local-test-ca.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi

# issue NAME SUBJECT EXTENSIONS: a key and a certificate signed by the local CA.
issue() {
  openssl req -newkey rsa:2048 -nodes -subj "$2" -keyout "$STUB_DIR/$1.key" \
    -out "$STUB_DIR/$1.csr" 2>/dev/null
  printf '%b\n' "$3" > "$STUB_DIR/$1.ext"
  openssl x509 -req -in "$STUB_DIR/$1.csr" -CA "$STUB_DIR/ca.pem" -CAkey "$STUB_DIR/ca.key" \
    -CAcreateserial -days 30 -extfile "$STUB_DIR/$1.ext" -out "$STUB_DIR/$1.pem" 2>/dev/null
}
