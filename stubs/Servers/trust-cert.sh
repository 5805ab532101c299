#!/bin/sh
# Makes this machine (Debian, as root) trust the stand-in servers' self-signed certificate. Usage: trust-cert.sh PEM_PATH
set -e
cp "$1" /usr/local/share/ca-certificates/standin-servers.crt
update-ca-certificates
