#!/usr/bin/env bash
# Runs the desktop's three VM test modes under Wine (SyvoLio.exe --route-smoke DIR, --connect-smoke
# DIR, --connect-soak DIR SECONDS) with the stand-ins of scripts/start-wine.sh, in a work folder,
# prefix, network namespace and display of their own, so a normal run of start-wine.sh goes on
# undisturbed.
#
# Usage (as root, from anywhere):
#   scripts/test-modes-wine.sh [all]          prepare, then route, smoke and soak 10
#   scripts/test-modes-wine.sh prepare        start-wine.sh start (publish, install, stand-ins,
#                                             SyvoLio.exe), sign in through the page with "remember
#                                             me", then end SyvoLio.exe (the stand-ins stay up)
#   scripts/test-modes-wine.sh route [REGIONS ACCURACY PROTOCOL]
#                                             --route-smoke C:\tm\route; REGIONS is a JSON array
#                                             (e.g. '["Europe","Asia"]'), saved into the folder's
#                                             preferences first (default: the saved ones)
#   scripts/test-modes-wine.sh smoke          --connect-smoke C:\tm\smoke
#   scripts/test-modes-wine.sh soak [SECONDS] --connect-soak C:\tm\soak SECONDS (default 10; 1-30)
#   scripts/test-modes-wine.sh stop|teardown  start-wine.sh stop|teardown with these settings
#
# A mode's folder is also the preferences folder of its client (SyvoLioClient.ForVerification), so
# each run starts from a fresh folder holding the saved sign-in (session.dat) and preferences that
# `prepare` left in %LOCALAPPDATA%\SyvoLio. Each run prints SyvoLio.exe's exit code and the file the
# mode wrote, and exits with that code.
#
# Settings (environment; each passed on to start-wine.sh): SYVOLIO_WORK (default /work/wine-tm),
# SYVOLIO_NS (default syvtm), SYVOLIO_DISPLAY (default :98), SYVOLIO_PREFIX (default
# $SYVOLIO_WORK/prefix), and start-wine.sh's others.
set -euo pipefail

REPO="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export SYVOLIO_WORK="${SYVOLIO_WORK:-/work/wine-tm}"
export SYVOLIO_NS="${SYVOLIO_NS:-syvtm}"
export SYVOLIO_DISPLAY="${SYVOLIO_DISPLAY:-:98}"
export SYVOLIO_PREFIX="${SYVOLIO_PREFIX:-$SYVOLIO_WORK/prefix}"
START="$REPO/scripts/start-wine.sh"
RUN="$SYVOLIO_WORK/run"
APPDATA="$SYVOLIO_PREFIX/drive_c/users/$(id -un)/AppData/Local/SyvoLio"
EXE='C:\Program Files\SyvoLio\SyvoLio.exe'

say()  { printf '== %s\n' "$*"; }
note() { printf '   %s\n' "$*"; }
nsx()  { ip netns exec "$SYVOLIO_NS" "$@"; }

# Ends SyvoLio.exe (the group start-wine.sh started) and every other Windows process of this prefix.
end_desktop() {
  local pid
  if [ -f "$RUN/desktop.pid" ] && pid="$(cat "$RUN/desktop.pid")" && kill -0 "$pid" 2>/dev/null; then
    kill -TERM -- "-$pid" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -KILL -- "-$pid" 2>/dev/null || true
  fi
  rm -f "$RUN/desktop.pid"
  nsx wineserver -k 2>/dev/null || true
}

cmd_prepare() {
  "$START" start
  say "sign in through the page with \"remember me\" (player@example.com)"
  local url page token
  url="$("$START" url)"
  # The served page carries the WebView2 stand-in's message address (/__webview/<token>/).
  page="$(nsx curl -sfL "$url")"
  token="$(grep -oE '/__webview/[0-9a-f]+/' <<<"$page" | head -1)"
  [ -n "$token" ] || { echo "no message address in the page at $url" >&2; exit 1; }
  rm -f "$APPDATA/session.dat"
  nsx curl -sf -X POST -H 'Content-Type: application/json' "$(grep -oE '^https?://[^/]+' <<<"$url")${token}post" \
    -d '{"call":"login","email":"player@example.com","password":"correct-horse-42","remember":true}'
  for _ in $(seq 150); do [ -f "$APPDATA/session.dat" ] && break; sleep 0.2; done
  [ -f "$APPDATA/session.dat" ] || { echo "no $APPDATA/session.dat after the sign-in (see $RUN/desktop.log)" >&2; exit 1; }
  note "saved: $APPDATA/session.dat"
  end_desktop
  note "SyvoLio.exe ended; the stand-ins stay up"
}

# run_mode NAME FLAG [ARGUMENTS...]: a fresh C:\tm\NAME with the saved sign-in and preferences,
# then SyvoLio.exe FLAG C:\tm\NAME ARGUMENTS... inside the namespace.
run_mode() {
  local name="$1" flag="$2"; shift 2
  local dir="$SYVOLIO_PREFIX/drive_c/tm/$name" code=0
  [ -f "$APPDATA/session.dat" ] || { echo "no saved sign-in: run \`$0 prepare\` first" >&2; exit 1; }
  rm -rf "$dir"; mkdir -p "$dir"
  cp "$APPDATA/session.dat" "$APPDATA/preferences.json" "$dir/"
  if [ -n "${ROUTE_REGIONS:-}" ]; then
    jq --argjson r "$ROUTE_REGIONS" --arg a "$ROUTE_ACCURACY" --arg p "$ROUTE_PROTOCOL" \
      '.RouteRegions = $r | .RouteAccuracy = $a | .RouteProtocol = $p' "$dir/preferences.json" >"$dir/preferences.tmp"
    mv "$dir/preferences.tmp" "$dir/preferences.json"
  fi
  say "SyvoLio.exe $flag C:\\tm\\$name $*"
  "$START" exec wine "$EXE" "$flag" "C:\\tm\\$name" "$@" >"$RUN/test-$name.log" 2>&1 || code=$?
  note "exit code $code (log $RUN/test-$name.log)"
  find "$dir" -maxdepth 1 -name '*.json' ! -name preferences.json -printf '   wrote %f\n'
  return "$code"
}

[ "$(id -u)" -eq 0 ] || { echo "run as root (ip netns)" >&2; exit 1; }
case "${1:-all}" in
  prepare)  cmd_prepare ;;
  route)    ROUTE_REGIONS="${2:-}" ROUTE_ACCURACY="${3:-low}" ROUTE_PROTOCOL="${4:-auto}" run_mode route --route-smoke ;;
  smoke)    run_mode smoke --connect-smoke ;;
  soak)     run_mode soak --connect-soak "${2:-10}" ;;
  all)      cmd_prepare; failed=0
            run_mode route --route-smoke || failed=1
            run_mode smoke --connect-smoke || failed=1
            run_mode soak --connect-soak 10 || failed=1
            exit "$failed" ;;
  stop|teardown) "$START" "$1" ;;
  -h|--help|help) sed -n '2,/^set -euo/p' "$0" | sed '$d; s/^# \{0,1\}//' ;;
  *) echo "unknown command: $1 (try --help)" >&2; exit 2 ;;
esac
