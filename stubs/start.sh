#!/usr/bin/env bash
# Starts the program against the stand-in adapter (stubs/adapter.py) on a pseudo-terminal.
# Usage: stubs/start.sh [--firmware 4.77|6.15] [--dip4] [--cable] [--baud N] [--reject CMD]
# The options go to the adapter. Its link, stored settings (ttyBT60.json), log (ttyBT60.log) and
# registry folder live in $BT60_RUN (default /tmp/bt60); remove that folder to start afresh.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=${BT60_RUN:-/tmp/bt60}
mkdir -p "$run"
[ "$here/serialpty.so" -nt "$here/serialpty.c" ] || gcc -shared -fPIC -o "$here/serialpty.so" "$here/serialpty.c" -ldl
dotnet build -nologo -v q "$here/../src/BT60Setting.csproj" > /dev/null
export MONO_REGISTRY_PATH="$run/registry"
rm -f "$run/ttyBT60"
python3 "$here/adapter.py" "$run/ttyBT60" --registry "$MONO_REGISTRY_PATH" "$@" &
adapter=$!
trap 'kill $adapter' EXIT
while [ ! -e "$run/ttyBT60" ]; do sleep 0.1; done
LD_PRELOAD="$here/serialpty.so" mono "$here/../src/bin/Debug/net48/BT60Setting.exe"
