#!/bin/sh
# Stand-in for the sign-in service's TLS certificate: makes a self-signed certificate for 127.0.0.1
# (signin.pfx, password "standin", in the folder given, default: this script's folder) and lets
# Mono trust it for the current user (cert-sync --user; XDG_CONFIG_HOME chooses that user's store).
set -e
dir=${1:-$(dirname "$0")}
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/signin.key" -out "$dir/signin.pem" -days 365 \
  -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 2>/dev/null
# Mono's TLS reads only the older PKCS#12 encryption.
openssl pkcs12 -export -inkey "$dir/signin.key" -in "$dir/signin.pem" -out "$dir/signin.pfx" -passout pass:standin \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
# cert-sync makes the store hold the given certificates only, and keeps a stored one of the same subject: the
# older one of this subject goes, those of other subjects are given again.
trusted=${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust
rm -f "$trusted/$(openssl x509 -in "$dir/signin.pem" -noout -subject_hash).0"
cat "$dir/signin.pem" "$trusted"/* > "$dir/trusted.pem" 2>/dev/null || true
cert-sync --user "$dir/trusted.pem" >/dev/null
