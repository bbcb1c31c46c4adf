#!/usr/bin/env bash
# Builds the launcher and its tests, then runs every test under Mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
packages="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
dotnet build tests/launcher.Tests.csproj -nologo -v q
dotnet build stubs/l2client/l2client.csproj -nologo -v q >&2
# The stand-in of the launcher's server runs while the launcher does.
python3 stubs/server/server.py 2>>"${TMPDIR:-/tmp}/launcher-server.log" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 1
# A fresh home keeps the tests' registry (Mono keeps it under ~/.mono) apart from the user's.
HOME="$(mktemp -d)" MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/launcher.Tests.dll -parallel none -noshadow
