#!/usr/bin/env bash
# Builds the program and the Windows stand-in, starts the service replacement on 127.0.0.1 and runs
# the program against it on the current DISPLAY; the service stops when the program exits.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/BridaRel/BridaRel.csproj -c Release -o out/app -nologo -v q
mkdir -p out/native
for lib in user32 kernel32 shell32; do gcc -shared -fPIC -O2 -o out/native/lib$lib.so stubs/win32/win32.c; done
coproc SERVICE { exec python3 -u stubs/service/server.py --port "${PORT:-0}"; }
trap 'kill "$SERVICE_PID" 2>/dev/null || true' EXIT
read -r ready url <&"${SERVICE[0]}"
echo "service replacement: $url"
LD_LIBRARY_PATH="$PWD/out/native" MONO_IOMAP=all mono out/app/BridaRel.exe "$url"
