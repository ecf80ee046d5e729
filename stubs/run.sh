#!/usr/bin/env bash
# Starts ResSync under Mono with the stand-ins: the display (libuser32.so, monitors in
# $RESSYNC_DISPLAY), explorer.exe on PATH, and the servers (mail.cfg beside the exe).
# The game and launcher stand-in is driven separately with stubs/game/game.sh.
#   stubs/run.sh [--silent]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
state=${RESSYNC_STANDIN_DIR:-${TMPDIR:-/tmp}/ressync-standin-$(id -u)}
export RESSYNC_STANDIN_DIR=$state
bash "$here/build.sh"
dotnet build "$root/src/ResSync.csproj" -nologo -v q >/dev/null
bin="$root/src/bin/Debug/net48"
cp "$here"/out/lib*.so "$bin/"
mkdir -p "$state"
if [ -z "${RESSYNC_DISPLAY:-}" ]; then
  export RESSYNC_DISPLAY="$state/display.txt"
  [ -f "$RESSYNC_DISPLAY" ] || echo '\\.\DISPLAY1 primary 1920x1080@144 1920x1080@144 1920x1080@60 1680x1050@60 1440x1080@144 1280x1024@60 1280x960@144 1280x960@60 1024x768@60' > "$RESSYNC_DISPLAY"
fi
bash "$here/servers/start.sh" "$bin" >/dev/null
export PATH="$here/explorer:$PATH"
exec mono "$bin/ResSync.exe" "$@"
