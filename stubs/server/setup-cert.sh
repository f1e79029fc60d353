#!/bin/sh
# Stands in for the office server's certificate as an office's IT sets it up: a certificate for
# localhost and 127.0.0.1 that this machine trusts (the system store, and Mono's store through
# cert-sync). server.py serves /etc/evritix-server/server.crt. Run as root; running it again keeps
# a certificate still valid for a day. Needs openssl, ca-certificates, ca-certificates-mono.
set -e
dir=/etc/evritix-server
mkdir -p "$dir"
if ! openssl x509 -checkend 86400 -noout -in "$dir/server.crt" >/dev/null 2>&1 || [ ! -s "$dir/server.key" ]; then
    tmp=$(mktemp -d)
    # Mono's TLS trusts only an authority, not a lone self-signed server certificate. The
    # authority's key is thrown away once it has signed, so it can never sign anything else.
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EvriTix server stand-in" -config /dev/null \
        -addext "basicConstraints=critical,CA:TRUE,pathlen:0" -addext "keyUsage=critical,keyCertSign" \
        -keyout "$tmp/ca.key" -out "$dir/ca.crt" 2>/dev/null
    openssl req -new -newkey rsa:2048 -nodes -subj /CN=localhost -config /dev/null \
        -keyout "$dir/server.key" -out "$tmp/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nbasicConstraints=critical,CA:FALSE\nextendedKeyUsage=serverAuth\n' >"$tmp/ext"
    openssl x509 -req -in "$tmp/server.csr" -CA "$dir/ca.crt" -CAkey "$tmp/ca.key" -days 3650 \
        -extfile "$tmp/ext" -out "$dir/server.crt" 2>/dev/null
    rm -rf "$tmp"
    # Readable, so the server runs as any user.
    chmod 644 "$dir/server.key"
fi
cp "$dir/ca.crt" /usr/local/share/ca-certificates/evritix-server.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
echo "trusted $dir/ca.crt, serving $dir/server.crt"
