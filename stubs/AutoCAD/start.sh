#!/usr/bin/env bash
# Starts the stand-in of AutoCAD (acad.exe) on a drawing with the plug-in loaded, beside the
# replacement of the design service on 127.0.0.1:5088 (store: $DESIGN_STORE, by default
# stubs/DesignService/store). Type commands at its prompt; QUIT or Ctrl-D ends it.
# Usage: bash stubs/AutoCAD/start.sh <drawing.dwg>
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
dotnet build "$root/CyvoZa.sln" -v q -nologo >&2
bin=$root/002_AutoCAD/bin/Debug/net48
cp "$root/stubs/DesignService/ConfigManager.json" "$bin/"
mono "$root/stubs/DesignService/bin/Debug/net48/DesignService.exe" "${DESIGN_STORE:-$root/stubs/DesignService/store}" &
service=$!
# The typed lines reach acad.exe through cat, which is stopped with the service once acad.exe ends (QUIT).
exec 3< <(echo "NETLOAD $bin/CyvoZa.dll"; exec cat)
trap "kill $service $! 2>/dev/null" EXIT
sleep 1
MONO_IOMAP=all xvfb-run -a mono "$bin/acad.exe" "$1" <&3
