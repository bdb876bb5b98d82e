#!/usr/bin/env bash
# Starts the launcher against the stand-in server on this machine (see README.md). A display is needed;
# under Xvfb set DISPLAY. The stand-in server keeps this terminal: it prints the codes it would e-mail and
# takes its console commands here. Ctrl+C stops it and the launcher.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TorbeFen.slnx -nologo -v q
bash stubs/Server/certs.sh

# Point the launcher's server setting at this machine, keeping its other settings.
dir="${XDG_CONFIG_HOME:-$HOME/.config}/.belnorel"
mkdir -p "$dir"
settings="$dir/settings.json"
if [ ! -f "$settings" ]; then
  echo '{ "ServerAddress": "127.0.0.1" }' > "$settings"
elif grep -q '"ServerAddress"' "$settings"; then
  sed -i 's/"ServerAddress": *"[^"]*"/"ServerAddress": "127.0.0.1"/' "$settings"
else
  sed -i '0,/{/s//{ "ServerAddress": "127.0.0.1",/' "$settings"
fi

( until (echo > /dev/tcp/127.0.0.1/8081) 2>/dev/null; do sleep 0.3; done
  exec dotnet src/bin/Debug/net10.0/TorbeFen.dll ) &
launcher=$!
trap 'kill $launcher 2>/dev/null' EXIT
cd stubs/Server
dotnet bin/Debug/net10.0/BelnorelServerStandIn.dll
