#!/usr/bin/env bash
# Stand-in for the game and its launcher (VALORANT, the Riot Client, ACLOS), which these machines
# lack. It runs a renamed copy of `sleep` under the process name ResSync looks for, and writes the
# files ResSync reads where it reads them (under Mono %LocalAppData% is ~/.local/share and
# %AppData% is ~/.config).
#
#   game.sh start [WxH] [mode]     start the game (mode: 0 exclusive, 1 borderless, 2 windowed)
#   game.sh set WxH [mode]         change the resolution in the game's config file
#   game.sh stop                   stop the game
#   game.sh launcher asia|cn [name#tag]   start the Riot Client (asia) or ACLOS (cn), logged in
#   game.sh launcher stop          stop the launcher and log out
# GAME_PROCESS names another game's process (default VALORANT-Win64-Shipping).
set -euo pipefail
data=${XDG_DATA_HOME:-$HOME/.local/share}
roaming=${XDG_CONFIG_HOME:-$HOME/.config}
state=${RESSYNC_STANDIN_DIR:-${TMPDIR:-/tmp}/ressync-standin-$(id -u)}
proc=${GAME_PROCESS:-VALORANT-Win64-Shipping}
ini="$data/VALORANT/Saved/Config/standin-ap/Windows/GameUserSettings.ini"
riot="$data/Riot Games/Riot Client"
mkdir -p "$state"

write_ini() {  # WxH mode
  local w=${1%x*} h=${1#*x} m=${2:-0}
  mkdir -p "$(dirname "$ini")"
  printf '[/Script/ShooterGame.ShooterGameUserSettings]\r\nResolutionSizeX=%s\r\nResolutionSizeY=%s\r\nLastUserConfirmedResolutionSizeX=%s\r\nLastUserConfirmedResolutionSizeY=%s\r\nFullscreenMode=%s\r\nLastConfirmedFullscreenMode=%s\r\n' \
    "$w" "$h" "$w" "$h" "$m" "$m" > "$ini.tmp"
  mv "$ini.tmp" "$ini"
}

run_as() {  # name pidfile
  rm -f "$state/$1"  # a copy still running can't be overwritten, but can be replaced
  cp "$(command -v sleep)" "$state/$1"
  ( exec -a "$1" "$state/$1" 100000 ) >/dev/null 2>&1 &
  echo $! > "$2"
  # Returns once the copy runs, so whoever started it sees the process at once.
  for _ in $(seq 1 50); do [ "$(readlink "/proc/$!/exe" 2>/dev/null)" = "$state/$1" ] && break; sleep 0.02; done
}

stop_pid() { [ -f "$1" ] && kill "$(cat "$1")" 2>/dev/null || true; rm -f "$1"; }

case "${1:-}" in
  start)
    [ -n "${2:-}" ] && write_ini "$2" "${3:-0}"
    stop_pid "$state/game.pid"; run_as "$proc" "$state/game.pid"
    # Exclusive fullscreen is what the shell stand-in (stubs/display/shell32.c) reports.
    if [ "${3:-0}" = 0 ]; then touch "$state/fullscreen"; else rm -f "$state/fullscreen"; fi ;;
  set) write_ini "$2" "${3:-0}" ;;
  stop) stop_pid "$state/game.pid"; rm -f "$state/fullscreen" ;;
  launcher)
    case "${2:-}" in
      stop)
        stop_pid "$state/launcher.pid"
        rm -f "$riot/Config/lockfile"
        if [ -f "$roaming/ACLOS/logs/main.log" ]; then echo "$(date '+%F %T') logout" >> "$roaming/ACLOS/logs/main.log"; fi
        ;;
      asia|cn)
        stop_pid "$state/launcher.pid"; rm -f "$riot/Config/lockfile"  # the stopped one leaves no lockfile
        who=${3:-Player#0001}; name=${who%%#*}; tag=${who#*#}
        line="{\"game_name\":\"$name\",\"tag_line\":\"$tag\"}"
        if [ "$2" = asia ]; then
          run_as RiotClientServices "$state/launcher.pid"
          mkdir -p "$riot/Config" "$riot/Logs/Riot Client Logs"
          echo "Riot Client:$(cat "$state/launcher.pid"):50000:standin:https" > "$riot/Config/lockfile"
          echo "$(date '+%F %T') login $line" >> "$riot/Logs/Riot Client Logs/$(date +%F)_standin.log"
        else
          run_as ACLOS "$state/launcher.pid"
          mkdir -p "$roaming/ACLOS/logs"
          echo "$(date '+%F %T') login $line" >> "$roaming/ACLOS/logs/main.log"
        fi
        ;;
      *) echo "usage: game.sh launcher asia|cn [name#tag] | stop" >&2; exit 2 ;;
    esac ;;
  *) sed -n '2,14p' "$0" >&2; exit 2 ;;
esac
