#!/bin/sh
# Starts the service in the foreground under mono-service, which stands in for the Windows
# Service Control Manager. Builds it when a source is newer than the build, and installs into
# ROOT (stubs/install.sh) when ROOT has no registry yet. `kill $(cat ROOT/service.lock)` stops it.
# Usage: stubs/start.sh ROOT
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
exe="$stubs/../src/bin/Debug/net48/ASLService.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$stubs/../src" -maxdepth 1 -name '*.cs*' -newer "$exe")" ]; then
    dotnet build "$stubs/../src"
fi
mkdir -p "$1"
ROOT=$(cd "$1" && pwd)
[ -d "$ROOT/registry" ] || "$stubs/install.sh" "$ROOT"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$ROOT/registry" windir="$ROOT/c:/windows" PATH="$stubs/bin:$PATH"
exec mono-service --no-daemon -d:"$ROOT" -l:"$ROOT/service.lock" "$exe"
