#!/usr/bin/env bash
# Builds everything and runs all the tests under Mono, on Xvfb, as a new user of this machine.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/BridaRel.Tests/BridaRel.Tests.csproj -c Release -nologo -v q
mkdir -p out/native
for lib in user32 kernel32 shell32; do gcc -shared -fPIC -O2 -o out/native/lib$lib.so stubs/win32/win32.c; done
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
export LD_LIBRARY_PATH="$PWD/out/native" MONO_IOMAP=all
# A fresh home holds this run's per-user files: receiver key, installation id, history, DPAPI keys.
export HOME=$(mktemp -d)
status=0
xvfb-run -a -s "-screen 0 1280x800x24" mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/BridaRel.Tests/bin/Release/net48/BridaRel.Tests.dll -parallel none -noshadow -xml out/tests.xml || status=$?
python3 -c "import sys,xml.etree.ElementTree as t; a=t.parse(sys.argv[1]).getroot().find('assembly'); print(a.get('passed')+' passed, '+a.get('failed')+' failed')" out/tests.xml || true
exit $status
