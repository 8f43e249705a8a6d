#!/usr/bin/env bash
# Stand-in for the download server download.talmeza.example: (re)starts nginx with stubs/nginx.conf,
# serving stubs/www. Once for the machine, it makes a self-signed certificate and maps the host to
# 127.0.0.1 in /etc/hosts; each run has Mono trust the certificate, so a failed first sync is redone. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p www
# Mono trusts the certificate machine-wide, so there is one for the machine, not one for each checkout.
pki=/var/lib/winin-stub
if [ ! -f "$pki/cert.pem" ]; then
    mkdir -p "$pki"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=download.talmeza.example" \
        -addext "subjectAltName=DNS:download.talmeza.example" -keyout "$pki/key.pem" -out "$pki/cert.pem"
fi
cert-sync --quiet "$pki/cert.pem"
cp "$pki/cert.pem" "$pki/key.pem" .
grep -q "download.talmeza.example" /etc/hosts || echo "127.0.0.1 download.talmeza.example" >> /etc/hosts
if [ -f nginx.pid ] && kill -0 "$(cat nginx.pid)" 2>/dev/null; then
    nginx -p "$PWD/" -c nginx.conf -s reload
else
    nginx -p "$PWD/" -c nginx.conf
fi
