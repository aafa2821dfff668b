#!/bin/sh
# Stand-in for the mail service's TLS certificate: makes a self-signed certificate for localhost and 127.0.0.1
# (mail.pfx, password "standin", in the folder given, default: this script's folder) and lets Mono trust it for the
# current user (cert-sync --user; XDG_CONFIG_HOME chooses that user's store). Under Mono the data store's HttpClient
# does not call the certificate callback with which it accepts any certificate of its mail service.
set -e
dir=${1:-$(dirname "$0")}
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/mail.key" -out "$dir/mail.pem" -days 365 \
  -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 2>/dev/null
# Mono's TLS reads only the older PKCS#12 encryption.
openssl pkcs12 -export -inkey "$dir/mail.key" -in "$dir/mail.pem" -out "$dir/mail.pfx" -passout pass:standin \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
# cert-sync makes the store hold the given certificates only, and keeps a stored one of the same subject: the
# older one of this subject goes, those of other subjects are given again.
trusted=${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust
rm -f "$trusted/$(openssl x509 -in "$dir/mail.pem" -noout -subject_hash).0"
cat "$dir/mail.pem" "$trusted"/* > "$dir/trusted.pem" 2>/dev/null || true
cert-sync --user "$dir/trusted.pem" >/dev/null
