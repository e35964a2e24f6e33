#!/usr/bin/env bash
# Part of the update service stand-in: makes a signed update archive the way SignedZip checks one
# (a JAR-style signed zip), from one payload file:
#     sign-update.sh <payload file> <archive.zip>
# The signer's certificate and key are made at each run and thrown away; the certificate is valid
# from NOT_BEFORE to NOT_AFTER (YYYYMMDDHHMMSSZ, UTC), by default from now for 30 days. Nobody
# here holds the publisher's key, so SignedZip's publisher check refuses what this signs.
set -euo pipefail
payload=$(realpath "$1")
archive=$(realpath -m "$2")
name=$(basename "$payload")
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
mkdir META-INF
cp "$payload" "$name"

digest() { openssl dgst -sha1 -binary "$1" | base64; }
lines() { printf '%s\r\n' "$@"; }

lines "Manifest-Version: 1.0" "Created-By: sign-update.sh" "" > main
lines "Name: $name" "SHA1-Digest: $(digest "$name")" "" > entry
cat main entry > META-INF/MANIFEST.MF
lines "Signature-Version: 1.0" "SHA1-Digest-Manifest-Main-Attributes: $(digest main)" \
    "SHA1-Digest-Manifest: $(digest META-INF/MANIFEST.MF)" "" \
    "Name: $name" "SHA1-Digest: $(digest entry)" "" > META-INF/UPDATE.SF

printf '%s\n' "[ca]" "default_ca = signer" "[signer]" "database = index.txt" "new_certs_dir = ." \
    "serial = serial" "default_md = sha256" "policy = any" "[any]" "commonName = supplied" > ca.cnf
touch index.txt
echo 01 > serial
openssl req -new -newkey rsa:2048 -nodes -keyout key.pem -out request.pem -subj "/CN=Update Signer" 2> /dev/null
openssl ca -batch -config ca.cnf -selfsign -keyfile key.pem -in request.pem -out cert.pem -notext \
    -startdate "${NOT_BEFORE:-$(date -u +%Y%m%d%H%M%SZ)}" -enddate "${NOT_AFTER:-$(date -u -d +30days +%Y%m%d%H%M%SZ)}" 2> /dev/null
openssl cms -sign -nodetach -binary -outform DER -in META-INF/UPDATE.SF -signer cert.pem -inkey key.pem -out META-INF/UPDATE.DSA

rm -f "$archive"
zip -q -X -Z deflate "$archive" META-INF/MANIFEST.MF META-INF/UPDATE.SF META-INF/UPDATE.DSA "$name"
