#!/usr/bin/env bash
# Builds and starts the launcher with its stand-ins. The page's calls are typed on standard input.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/launcher.csproj -nologo -v q >&2
MONO_IOMAP=all xvfb-run -a mono src/bin/Debug/net48/launcher.exe
