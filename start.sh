#!/usr/bin/env bash
# Builds and starts the launcher with its stand-ins. The page's calls are typed on standard input.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/launcher.csproj -nologo -v q >&2
dotnet build stubs/l2client/l2client.csproj -nologo -v q >&2
# The stand-in of the launcher's server runs while the launcher does.
python3 stubs/server/server.py 2>>"${TMPDIR:-/tmp}/launcher-server.log" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 1
MONO_IOMAP=all xvfb-run -a mono src/bin/Debug/net48/launcher.exe
