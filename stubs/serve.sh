#!/usr/bin/env bash
# Stand-in for the download server download.talmeza.example: (re)starts nginx with stubs/nginx.conf,
# serving stubs/www. Once, it makes a self-signed certificate that Mono trusts and maps the host to
# 127.0.0.1 in /etc/hosts. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p www
if [ ! -f cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=download.talmeza.example" \
        -addext "subjectAltName=DNS:download.talmeza.example" -keyout key.pem -out cert.pem
    cert-sync cert.pem
fi
grep -q "download.talmeza.example" /etc/hosts || echo "127.0.0.1 download.talmeza.example" >> /etc/hosts
if [ -f nginx.pid ] && kill -0 "$(cat nginx.pid)" 2>/dev/null; then
    nginx -p "$PWD/" -c nginx.conf -s reload
else
    nginx -p "$PWD/" -c nginx.conf
fi
