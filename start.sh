#!/usr/bin/env bash
# Starts the relay portal stand-in on PORT (8443 by default) and the companion stand-in, which
# starts FenteRa under Xvfb and sends it the requests typed on standard input, one a line.
set -euo pipefail
cd "$(dirname "$0")"
port=${1:-8443}
out=stubs/Companion/bin/Debug/net48
dotnet build stubs/Companion -nologo -v q >&2
python3 stubs/portal.py "$port" --relay relay.localhost:3478 --stun stun.localhost:3478 --turn turn.localhost:3478 &
portal=$!
trap 'kill $portal' EXIT
# The stand-in starts with no users, so the session starts afresh too.
printf '[Common]\nPortalURL=https://localhost:%s\n' "$port" > "$out/RelayServerAgent.ini"
MONO_IOMAP=all xvfb-run -a mono "$out/Companion.exe"
