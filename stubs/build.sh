#!/usr/bin/env bash
# Builds the native stand-ins in stubs/ into stubs/out (gcc).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/out"
gcc -shared -fPIC -O2 -Wall -o "$here/out/libuser32.so" "$here/display/user32.c"
gcc -shared -fPIC -O2 -Wall -o "$here/out/libshell32.so" "$here/display/shell32.c"
gcc -shared -fPIC -O2 -Wall -o "$here/out/libsetupapi.so" "$here/display/setupapi.c"
cp "$here/out/libsetupapi.so" "$here/out/libcfgmgr32.so"
