#!/usr/bin/env bash
# Starts BelriZo's service here with its stand-ins: the MF stand-in server (mf_server.py, which also
# serves the VAT page), the main application stand-in Mk.exe (a copy of the system's sleep: Mono lists
# it as process Mk with module Mk.exe) and the browser engine stand-in (mono-webkit.dll).
# Usage: stubs/belrizo-service.sh INPUT_DIR [RAPORT_DIR]   (build first; a display must be set)
# Stopping Mk.exe (kill the pid it prints) ends the service.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
input=$(realpath "$1"); raport=$(realpath "${2:-$1}")
port=${MF_STUB_PORT:-8765}
python3 "$root/stubs/mf_server.py" --port "$port" & server=$!
trap 'kill $server 2>/dev/null' EXIT
mk=$(mktemp -d)/Mk.exe
cp "$(command -v sleep)" "$mk"
"$mk" infinity & echo "Mk.exe: pid $!"
sleep 1
cd "$raport"
MONO_BROWSER_ENGINE=webkit MONO_IOMAP=all http_proxy="http://127.0.0.1:$port" \
  mono "$root/BelriZo/bin/Debug/net48/BelriZo.exe" -service -input "$input" -raport "$raport"
