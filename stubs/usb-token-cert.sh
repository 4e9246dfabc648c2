#!/usr/bin/env bash
# Stand-in for the USB token: makes a self-signed RSA certificate and puts it, with its private
# key, into the current user's personal store (Mono's certmgr), where the program reads a token's.
# Usage: bash stubs/usb-token-cert.sh [COMMON_NAME] [TAX_CODE]; prints the certificate's serial.
set -euo pipefail
cn="${1:-Cong ty Thu nghiem}"
mst="${2:-0101234567}"
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 365 -subj "/CN=$cn/UID=MST:$mst" \
  -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
openssl x509 -in "$dir/cert.pem" -outform DER -out "$dir/cert.cer"
# Mono reads only PKCS#12 files with the old encryption.
openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/key.pem" -passout pass:stub \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out "$dir/cert.pfx"
certmgr -add -c My "$dir/cert.cer" >/dev/null
certmgr -importKey -c -p stub My "$dir/cert.pfx" >/dev/null
openssl x509 -in "$dir/cert.pem" -noout -serial | cut -d= -f2
