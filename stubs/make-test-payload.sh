#!/bin/bash
# Makes the offline test payloads for `ObnoLin.exe --payload=FILE` (see the README):
#   payload-signed.exe    the version info VerifyOfflinePayload reads (ObnoLin, 0.5.0, build 135),
#                         signed by "Synenex LLC" under the local test CA (trusted, but not pinned)
#   payload-unsigned.exe  the same program without a signature
#   payload-altered.exe   the signed file with one byte of its code changed after signing
# The files go to $OBNOLIN_STUB_DIR (default /tmp/obnolin-stubs).
set -e
. "$(dirname "$0")/local-ca.sh"
issue signer "/O=Synenex LLC/CN=Synenex LLC" \
  "keyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning"
cat > "$STUB_DIR/payload.cs" <<'CS'
using System.Reflection;
[assembly: AssemblyProduct("ObnoLin")]
[assembly: AssemblyInformationalVersion("0.5.0")]
[assembly: AssemblyFileVersion("135")]
class TestPayload { static int Main() { return 0; } }
CS
mcs -out:"$STUB_DIR/payload-unsigned.exe" "$STUB_DIR/payload.cs"
rm -f "$STUB_DIR/payload-signed.exe"
osslsigncode sign -certs "$STUB_DIR/signer.pem" -key "$STUB_DIR/signer.key" -n ObnoLin \
  -in "$STUB_DIR/payload-unsigned.exe" -out "$STUB_DIR/payload-signed.exe" >/dev/null
cp "$STUB_DIR/payload-signed.exe" "$STUB_DIR/payload-altered.exe"
printf '\x42' | dd of="$STUB_DIR/payload-altered.exe" bs=1 seek=1024 conv=notrunc 2>/dev/null
echo "$STUB_DIR/payload-signed.exe $STUB_DIR/payload-unsigned.exe $STUB_DIR/payload-altered.exe"
