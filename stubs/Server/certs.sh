#!/usr/bin/env bash
# Makes the stand-in server's certificate for HTTPS and chat (a CA of its own and a certificate for 127.0.0.1,
# and 127.0.0.2 where the tests serve their own cases) in stubs/Server/certs, once, and makes this machine
# trust that CA (update-ca-certificates, as root).
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir"
cd "$dir"
if [ ! -f server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt -subj "/CN=Belnorel stand-in CA" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=127.0.0.1" 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1,IP:127.0.0.2\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.crt 2>/dev/null
fi
sudo=""
[ "$(id -u)" = 0 ] || sudo=sudo
if ! cmp -s ca.crt /usr/local/share/ca-certificates/belnorel-stand-in.crt; then
  $sudo cp ca.crt /usr/local/share/ca-certificates/belnorel-stand-in.crt
  $sudo update-ca-certificates >/dev/null
fi
