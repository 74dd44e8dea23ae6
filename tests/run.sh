#!/usr/bin/env bash
# The README's test command: builds the stub library, the program and its tests, then runs the
# tests under Xvfb with the stub library preloaded and a registry folder of their own.
set -euo pipefail
cd "$(dirname "$0")/.."
[ stubs/serialpty.so -nt stubs/serialpty.c ] || gcc -shared -fPIC -o stubs/serialpty.so stubs/serialpty.c -ldl
dotnet build -nologo -v q tests/BT60Setting.Tests.csproj
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export MONO_REGISTRY_PATH=$(mktemp -d)
out=$(mktemp)
status=0
xvfb-run -a env LD_PRELOAD="$PWD/stubs/serialpty.so" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/BT60Setting.Tests.dll | tee "$out" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" | tail -1 |
    awk '{ print $1 - $3 - $4 " passed, " $2 + $3 " failed" }'
rm -rf "$MONO_REGISTRY_PATH" "$out"
exit $status
