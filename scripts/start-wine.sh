#!/usr/bin/env bash
# Starts SyvoLio under Debian's Wine inside a private network namespace, with stand-ins for the
# control server, the routing core, the NetFilter library and DNS, so that nothing a run sends
# leaves this machine.
#
# Usage (as root, from anywhere):
#   scripts/start-wine.sh [start]      install, publish, set up namespace + prefix, start everything
#   scripts/start-wine.sh stop         end every process this script started (and the prefix's Wine)
#   scripts/start-wine.sh status       what runs, the namespace's addresses, the install folder
#   scripts/start-wine.sh shot [FILE]  screenshot of the Xvfb display (PNG; default under $RUN)
#   scripts/start-wine.sh url          the interface's address, as the WebView2 stand-in logged it
#   scripts/start-wine.sh browse [URL] open the interface in Chromium on the Xvfb display, in the namespace
#   scripts/start-wine.sh exec CMD...  run CMD inside the namespace with the Wine environment set
#                                      (e.g. `exec wine some.exe`)
#   scripts/start-wine.sh teardown     stop, then delete the namespaces (the prefix and builds stay)
#
# Every step can run again: what exists already is kept or brought up to date.
#
# Settings (environment):
#   SYVOLIO_WORK       work folder outside the repo (default /work/wine): logs, pids, builds
#   SYVOLIO_PREFIX     Wine prefix (default $SYVOLIO_WORK/prefix)
#   SYVOLIO_NS         network namespace (default syvolio)
#   SYVOLIO_DISPLAY    Xvfb display (default :99)
#   SYVOLIO_CONFIGURATION  build configuration (default Release)
#   SYVOLIO_SERVER_PORT    control-server stand-in port on the namespace's loopback (default 5080)
#   SYVOLIO_NO_PUBLISH=1   skip the publish and install steps (use what is installed)
#   SYVOLIO_NO_DESKTOP=1   set everything up but do not start SyvoLio.exe
#   SYVOLIO_DESKTOP_DIR / SYVOLIO_WORKER_DIR   an already published win-x64 folder to install
#                          instead of publishing the desktop / the worker (a placeholder, or a build from elsewhere)
set -euo pipefail

# ---------------------------------------------------------------------------------------------
# Settings
# ---------------------------------------------------------------------------------------------
REPO="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
WORK="${SYVOLIO_WORK:-/work/wine}"
export WINEPREFIX="${SYVOLIO_PREFIX:-$WORK/prefix}"
export WINEARCH=win64
# A crash must end the program instead of waiting in the debugger. Never disable mscoree here.
export WINEDLLOVERRIDES="winedbg.exe=d"
# Under this Wine, .NET's W^X code mapping breaks when the runtime frees dynamic methods (e.g.
# System.Text.Json's accessors): "Internal CLR error" in DynamicResolver+DestroyScout.Finalize,
# within a minute of connecting. A plain win-x64 program that makes and drops DynamicMethods
# crashes the same way here and runs with this setting (a runtime setting, not a SyvoLio check).
export DOTNET_EnableWriteXorExecute=0
export WINEDEBUG="${WINEDEBUG:--all}"
NS="${SYVOLIO_NS:-syvolio}"
XDISPLAY="${SYVOLIO_DISPLAY:-:99}"
CONFIG="${SYVOLIO_CONFIGURATION:-Release}"
SERVER_PORT="${SYVOLIO_SERVER_PORT:-5080}"
export SYVOLIO_SERVER="http://127.0.0.1:$SERVER_PORT"

RUN="$WORK/run"                  # pid files, logs, screenshots
OUT="$WORK/publish"              # one folder per published program
ARTIFACTS="$WORK/artifacts"      # bin/obj of our builds, kept apart from the developers' bin/obj
INSTALL="$WINEPREFIX/drive_c/Program Files/SyvoLio"   # %ProgramFiles%\SyvoLio (TunRuntime.DirectoryPath)
INSTALL_WIN='C:\Program Files\SyvoLio'
STATE="$WINEPREFIX/drive_c/ProgramData/SyvoLio"        # %ProgramData%\SyvoLio (TunRuntime.StatePath)

# The namespace's network: an adapter with a default gateway (PhysicalAdapter.FindPath looks
# for an up, non-loopback adapter with an IPv4 gateway), and a resolver address for the DNS stand-in.
NS_ADDRESS=10.200.0.2/24
NS_GATEWAY=10.200.0.1
NS_RESOLVER=10.200.0.53
CONTROL_DATA="$REPO/stubs/ControlServer/data.json"
DNS_HOSTS="$REPO/stubs/Dns/hosts.txt"

say()  { printf '== %s\n' "$*"; }
note() { printf '   %s\n' "$*"; }
skip() { printf '   SKIPPED: %s\n' "$*"; }
nsx()  { ip netns exec "$NS" "$@"; }

# ---------------------------------------------------------------------------------------------
# Background processes: each runs in its own session (setsid), so its pid is also its process
# group; the pid goes to $RUN/NAME.pid and its output to $RUN/NAME.log. `stop` ends these groups.
# ---------------------------------------------------------------------------------------------
alive() { local f="$RUN/$1.pid"; [ -f "$f" ] && kill -0 "$(cat "$f")" 2>/dev/null; }

start_bg() {   # start_bg NAME WORKDIR CMD... (CMD runs inside the namespace)
  local name="$1" dir="$2"; shift 2
  if alive "$name"; then note "$name already runs (pid $(cat "$RUN/$name.pid"))"; return; fi
  ( cd "$dir" && exec setsid ip netns exec "$NS" "$@" ) >"$RUN/$name.log" 2>&1 </dev/null &
  echo $! >"$RUN/$name.pid"
  note "$name started (pid $!, log $RUN/$name.log)"
}

wait_for() {   # wait_for SECONDS DESCRIPTION TEST-CMD...
  local seconds="$1" what="$2"; shift 2
  for _ in $(seq $((seconds * 5))); do "$@" >/dev/null 2>&1 && return 0; sleep 0.2; done
  note "timed out waiting for $what"; return 1
}

# ---------------------------------------------------------------------------------------------
# a. Debian packages. 64-bit Wine only: no i386 architecture (x86_64 programs are all we run).
# ---------------------------------------------------------------------------------------------
step_packages() {
  say "a. Debian packages"
  local want=(wine wine64 fonts-wine xvfb xauth chromium imagemagick gcc-mingw-w64-x86-64 iproute2 jq curl)
  local missing=() p
  for p in "${want[@]}"; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'install ok installed' || missing+=("$p")
  done
  if [ ${#missing[@]} -eq 0 ]; then note "all present"; return; fi
  note "installing: ${missing[*]}"
  # Another apt run (a developer's) may hold the lock: wait for it rather than fail.
  apt-get -o DPkg::Lock::Timeout=600 update -qq
  DEBIAN_FRONTEND=noninteractive apt-get -o DPkg::Lock::Timeout=600 install -y -qq \
    --no-install-recommends "${missing[@]}" >/dev/null
}

# ---------------------------------------------------------------------------------------------
# d. The private network namespace. Its loopback carries every public address a run talks to,
# so those connections stay on this machine. Its one "physical" adapter, eth0, is one end of a
# veth pair whose other end (gw0) sits in a second private namespace, "$NS-gw", that holds only
# the gateway address: the router answers pings and ARP, and drops everything else, because it
# has no other interface and no route. (This kernel has no dummy device type, so a dummy adapter
# is not possible here; a veth pair to a namespace of its own is as closed.)
# ---------------------------------------------------------------------------------------------
GW_NS="$NS-gw"

local_addresses() {
  # The reference and the second resolver the tunnel DNS checks query (UDP and TCP port 53).
  echo 1.1.1.1; echo 8.8.8.8
  echo "$NS_RESOLVER"
  # The control-server stand-in's reference, location hosts and route targets.
  if [ -f "$CONTROL_DATA" ]; then
    jq -r '.reference.ip?, .servers[]?.host?, .route_targets[]?.host? | select(. != null)' "$CONTROL_DATA"
  fi
  # Every address of the DNS stand-in's table (127.x is already local).
  if [ -f "$DNS_HOSTS" ]; then sed 's/#.*//' "$DNS_HOSTS" | awk 'NF == 2 { print $2 }'; fi
}

has_ns() { ip netns list | awk '{print $1}' | grep -qx "$1"; }

step_namespace() {
  say "d. network namespace '$NS' (router namespace '$GW_NS')"
  has_ns "$NS" || { ip netns add "$NS"; note "created $NS"; }
  has_ns "$GW_NS" || { ip netns add "$GW_NS"; note "created $GW_NS"; }
  ip -n "$NS" link set lo up
  ip -n "$GW_NS" link set lo up
  if ! ip -n "$NS" link show eth0 >/dev/null 2>&1; then
    ip -n "$GW_NS" link del gw0 2>/dev/null || true
    ip -n "$NS" link add eth0 type veth peer name gw0 netns "$GW_NS"
  fi
  ip -n "$NS" addr replace "$NS_ADDRESS" dev eth0
  ip -n "$GW_NS" addr replace "$NS_GATEWAY/${NS_ADDRESS#*/}" dev gw0
  ip -n "$NS" link set eth0 up
  ip -n "$GW_NS" link set gw0 up
  ip -n "$NS" route replace default via "$NS_GATEWAY" dev eth0
  [ -f "$CONTROL_DATA" ] || skip "no $CONTROL_DATA yet: the control-server stand-in's addresses are not added"
  local a added=()
  for a in $(local_addresses | grep -E '^[0-9]+(\.[0-9]+){3}$' | grep -v '^127\.' | sort -u -t. -k1,1n -k2,2n -k3,3n -k4,4n); do
    ip -n "$NS" addr replace "$a/32" dev lo
    added+=("$a")
  done
  note "eth0 $NS_ADDRESS, default via $NS_GATEWAY (gw0 in $GW_NS)"
  note "on lo: ${added[*]}"
  # `ip netns exec` mounts this file over /etc/resolv.conf for everything run in the namespace.
  mkdir -p "/etc/netns/$NS"
  printf '# Written by scripts/start-wine.sh: the DNS stand-in (stubs/Dns) inside the namespace.\nnameserver %s\n' \
    "$NS_RESOLVER" >"/etc/netns/$NS/resolv.conf"
  note "/etc/netns/$NS/resolv.conf -> nameserver $NS_RESOLVER"
}

# ---------------------------------------------------------------------------------------------
# b. Publish: each program self-contained for win-x64 into $OUT/NAME; a project that does not
# build yet is skipped with a message (its log keeps the errors).
# ---------------------------------------------------------------------------------------------
publish() {   # publish NAME PROJECT [extra dotnet arguments...]
  local name="$1" project="$2"; shift 2
  local log="$RUN/publish-$name.log" given
  # A folder given in SYVOLIO_DESKTOP_DIR / SYVOLIO_WORKER_DIR is used as it is.
  case "$name" in desktop) given="${SYVOLIO_DESKTOP_DIR:-}" ;; worker) given="${SYVOLIO_WORKER_DIR:-}" ;; *) given="" ;; esac
  if [ -n "$given" ]; then
    rm -rf "${OUT:?}/$name"; cp -a "$given" "$OUT/$name"; note "$name: taken from $given (not published)"; return
  fi
  if [ ! -f "$REPO/$project" ]; then skip "$name: $project does not exist yet"; return; fi
  rm -rf "${OUT:?}/$name"
  if dotnet publish "$REPO/$project" -c "$CONFIG" -r win-x64 --self-contained true \
       --artifacts-path "$ARTIFACTS" -o "$OUT/$name" -nologo "$@" >"$log" 2>&1; then
    note "$name: published to $OUT/$name"
  else
    rm -rf "${OUT:?}/$name"
    skip "$name: $project does not build yet ($(grep -c ' error ' "$log" || true) error lines; log $log)"
    grep ' error ' "$log" | sed 's/^.*: error /      error /' | sort -u | head -3 || true
  fi
}

step_publish() {
  say "b. publish (win-x64, self-contained, $CONFIG)"
  publish desktop SyvoLio/SyvoLio.csproj -p:WebView2Stub=true
  publish worker SyvoLio.Networking/SyvoLio.Networking.csproj
  publish sing-box stubs/sing-box/sing-box.csproj
  rm -rf "${OUT:?}/nfapi"
  if [ -f "$REPO/stubs/nfapi/build.sh" ] && bash "$REPO/stubs/nfapi/build.sh" "$OUT/nfapi" >"$RUN/publish-nfapi.log" 2>&1; then
    note "nfapi: built $OUT/nfapi/nfapi.dll"
  else
    rm -rf "${OUT:?}/nfapi"; skip "nfapi: stubs/nfapi/build.sh is missing or failed (log $RUN/publish-nfapi.log)"
  fi
}

# ---------------------------------------------------------------------------------------------
# c. The Wine prefix (made once) and the installation in the layout TunRuntime checks.
# ---------------------------------------------------------------------------------------------
step_prefix() {
  say "c. Wine prefix $WINEPREFIX"
  if [ ! -f "$WINEPREFIX/system.reg" ]; then
    mkdir -p "$WINEPREFIX"
    # Inside the namespace, so nothing the first start tries (Mono/Gecko offers) can go out;
    # with no display, no installer dialog can wait for an answer.
    env -u DISPLAY ip netns exec "$NS" wine wineboot --init >"$RUN/wineboot.log" 2>&1 || true
    ip netns exec "$NS" wineserver -w
    [ -f "$WINEPREFIX/system.reg" ] || { echo "wineboot did not create the prefix (see $RUN/wineboot.log)" >&2; exit 1; }
    note "created"
  else
    note "exists"
  fi
  # Wine 8 does not find Debian's fonts by itself: copy them into the prefix.
  mkdir -p "$WINEPREFIX/drive_c/windows/Fonts"
  cp -u /usr/share/wine/fonts/*.ttf "$WINEPREFIX/drive_c/windows/Fonts/"
  note "fonts: $(find "$WINEPREFIX/drive_c/windows/Fonts" -maxdepth 1 -iname '*.ttf' | wc -l) TrueType files in windows/Fonts"
}

step_install() {
  say "c. install into %ProgramFiles%\\SyvoLio"
  # Stage all programs in one folder first: the desktop and the worker are both self-contained
  # .NET apps, so they share runtime files; a file that two programs bring with different bytes
  # is a clash (the first program's copy is kept, and it is reported). Two such files are known
  # and harmless: Microsoft.VisualBasic.dll and System.Drawing.dll come from the Windows Desktop
  # runtime in the desktop and from the base runtime in the worker; the desktop's copies (listed
  # first) are the fuller facades and are kept, and the worker runs with them.
  local stage="$WORK/install-stage" name file rel clashes=0
  rm -rf "$stage"; mkdir -p "$stage"
  for name in desktop worker sing-box nfapi; do
    [ -d "$OUT/$name" ] || continue
    while IFS= read -r -d '' file; do
      rel="${file#"$OUT/$name"/}"
      if [ -e "$stage/$rel" ]; then
        if ! cmp -s "$file" "$stage/$rel"; then
          case "$rel" in
            Microsoft.VisualBasic.dll|System.Drawing.dll) note "known difference: $rel (kept $(cat "$stage/.from/$rel")'s copy)" ;;
            *) clashes=$((clashes + 1)); note "CLASH: $rel differs between $(cat "$stage/.from/$rel") and $name (kept $(cat "$stage/.from/$rel")'s)" ;;
          esac
        fi
        continue
      fi
      mkdir -p "$(dirname "$stage/$rel")" "$(dirname "$stage/.from/$rel")"
      cp -p "$file" "$stage/$rel"; echo "$name" >"$stage/.from/$rel"
    done < <(find "$OUT/$name" -type f -print0 | sort -z)
  done
  if [ -f "$REPO/stubs/nfapi/netfilter2.sys" ]; then
    cp -p "$REPO/stubs/nfapi/netfilter2.sys" "$stage/"
  else
    skip "netfilter2.sys: stubs/nfapi/netfilter2.sys does not exist yet (NetFilterPackage.Verify will refuse the install)"
  fi
  rm -rf "$stage/.from"
  rm -rf "$INSTALL"; mkdir -p "$(dirname "$INSTALL")"; cp -a "$stage" "$INSTALL"
  note "$(find "$INSTALL" -type f | wc -l) files, $clashes clashes"
  for file in SyvoLio.exe SyvoLio.Networking.exe sing-box.exe nfapi.dll netfilter2.sys; do
    if [ -f "$INSTALL/$file" ]; then note "present: $file"; else note "missing: $file"; fi
  done
  # The private state folder is the elevated worker's to create (TunRuntime.RequirePrivateState).
  if [ -d "$STATE" ]; then note "state folder %ProgramData%\\SyvoLio exists (left as it is)"; else note "state folder: left for the worker to create"; fi
}

step_register() {
  say "c. netfilter2 service registration"
  local image="$INSTALL_WIN\\netfilter2.sys" current
  # As Setup does: sc.exe registers a demand-start kernel service (never started here).
  current="$(nsx wine reg query 'HKLM\SYSTEM\CurrentControlSet\Services\netfilter2' /v ImagePath 2>/dev/null \
             | tr -d '\r' | awk -F'REG_[A-Z_]+ *' 'NF > 1 { print $2 }' || true)"
  if [ -z "$current" ]; then
    nsx wine sc create netfilter2 type= kernel start= demand binPath= "$image" DisplayName= "SyvoLio per-app capture" \
      >"$RUN/sc.log" 2>&1 || true
    current="$(nsx wine reg query 'HKLM\SYSTEM\CurrentControlSet\Services\netfilter2' /v ImagePath 2>/dev/null \
               | tr -d '\r' | awk -F'REG_[A-Z_]+ *' 'NF > 1 { print $2 }' || true)"
  fi
  if [ "$current" != "$image" ]; then
    # Present with another path (or sc failed): point it at this installation.
    nsx wine reg add 'HKLM\SYSTEM\CurrentControlSet\Services\netfilter2' /v ImagePath /t REG_EXPAND_SZ /d "$image" /f >/dev/null 2>&1
    current="$(nsx wine reg query 'HKLM\SYSTEM\CurrentControlSet\Services\netfilter2' /v ImagePath 2>/dev/null \
               | tr -d '\r' | awk -F'REG_[A-Z_]+ *' 'NF > 1 { print $2 }' || true)"
  fi
  note "HKLM\\SYSTEM\\CurrentControlSet\\Services\\netfilter2 ImagePath = $current"
}

# ---------------------------------------------------------------------------------------------
# e./f. The stand-ins, Xvfb and the desktop, all inside the namespace.
# ---------------------------------------------------------------------------------------------
step_dns() {
  say "e. DNS stand-in ($NS_RESOLVER, 1.1.1.1, 8.8.8.8 : 53)"
  if ! alive dns; then
    dotnet publish "$REPO/stubs/Dns/Dns.csproj" -c Release --artifacts-path "$ARTIFACTS" -o "$OUT/dns" -nologo \
      >"$RUN/publish-dns.log" 2>&1 || { echo "the DNS stand-in does not build (log $RUN/publish-dns.log)" >&2; exit 1; }
  fi
  start_bg dns "$REPO/stubs/Dns" dotnet "$OUT/dns/SyvoLio.Dns.StandIn.dll" "$DNS_HOSTS" "$NS_RESOLVER" 1.1.1.1 8.8.8.8
  wait_for 15 "the DNS stand-in" grep -q "listening on udp+tcp 8.8.8.8" "$RUN/dns.log" || { tail -5 "$RUN/dns.log"; exit 1; }
}

step_control() {
  say "f. control-server stand-in ($SYVOLIO_SERVER)"
  if [ ! -f "$REPO/stubs/ControlServer/ControlServer.csproj" ]; then skip "stubs/ControlServer does not exist yet"; return; fi
  if ! alive control; then
    if ! dotnet publish "$REPO/stubs/ControlServer/ControlServer.csproj" -c Release --artifacts-path "$ARTIFACTS" \
         -o "$OUT/control" -nologo >"$RUN/publish-control.log" 2>&1; then
      skip "stubs/ControlServer does not build yet (log $RUN/publish-control.log)"; return
    fi
  fi
  local dll; dll="$(find "$OUT/control" -maxdepth 1 -name '*.runtimeconfig.json' | head -1)"; dll="${dll%.runtimeconfig.json}.dll"
  start_bg control "$OUT/control" dotnet "$dll" --urls "$SYVOLIO_SERVER"
  if wait_for 30 "the control-server stand-in" nsx curl -sf "$SYVOLIO_SERVER/api/health"; then
    note "GET /api/health -> $(nsx curl -s "$SYVOLIO_SERVER/api/health")"
  else
    tail -5 "$RUN/control.log"
  fi
}

step_xvfb() {
  say "f. Xvfb $XDISPLAY"
  local n="${XDISPLAY#:}"
  # A lock left by an Xvfb that is gone would stop a new one.
  if ! alive xvfb && [ -f "/tmp/.X$n-lock" ] && ! kill -0 "$(tr -d ' ' <"/tmp/.X$n-lock")" 2>/dev/null; then
    rm -f "/tmp/.X$n-lock" "/tmp/.X11-unix/X$n"
  fi
  start_bg xvfb / Xvfb "$XDISPLAY" -screen 0 1280x800x24 -nolisten tcp
  wait_for 15 "Xvfb" test -S "/tmp/.X11-unix/X$n"
}

interface_url() {
  # The WebView2 stand-in prints the page's loopback address; the desktop's output is desktop.log.
  [ -f "$RUN/desktop.log" ] || return 1
  grep -aoE 'https?://(127\.0\.0\.1|localhost):[0-9]+[^ "]*' "$RUN/desktop.log" \
    | grep -v ":$SERVER_PORT" | head -1 | grep .
}

step_desktop() {
  say "f. SyvoLio.exe under Wine (SYVOLIO_SERVER=$SYVOLIO_SERVER, DISPLAY=$XDISPLAY)"
  if [ "${SYVOLIO_NO_DESKTOP:-}" = 1 ]; then skip "SYVOLIO_NO_DESKTOP=1"; return; fi
  if [ ! -f "$INSTALL/SyvoLio.exe" ]; then skip "SyvoLio.exe is not installed (the desktop does not build yet)"; return; fi
  # `explorer /desktop` gives the windows a title bar on the bare Xvfb display.
  DISPLAY="$XDISPLAY" start_bg desktop "$INSTALL" wine explorer /desktop=SyvoLio,1280x800 "$INSTALL_WIN\\SyvoLio.exe"
  local url
  if wait_for 60 "the interface address in $RUN/desktop.log" interface_url; then
    url="$(interface_url)"; note "interface: $url"
  fi
}

print_help_after_start() {
  say "ready"
  note "interface address: logged by the WebView2 stand-in into $RUN/desktop.log; \`$0 url\` prints it"
  note "open it on the Xvfb display:  $0 browse        then  $0 shot /tmp/shot.png"
  note "or headless, by hand:"
  note "  ip netns exec $NS chromium --headless=new $(chromium_flags '$(mktemp -d)') --remote-debugging-port=9222 --screenshot=/tmp/page.png URL"
  note "run anything in there:        $0 exec wine 'C:\\path\\to\\program.exe'"
  note "end it all:                   $0 stop"
}

chromium_flags() {   # chromium_flags PROFILE-DIR (a fresh one each start)
  # No sandbox (root), and none of Chromium's own traffic (updates, sync, field trials...).
  echo "--no-sandbox --disable-gpu --disable-quic --no-first-run --no-default-browser-check" \
       "--disable-background-networking --disable-component-update --disable-sync --disable-default-apps" \
       "--disable-breakpad --disable-domain-reliability --metrics-recording-only --password-store=basic" \
       "--disable-features=MediaRouter,OptimizationHints,Translate,AutofillServerCommunication" \
       "--user-data-dir=$1"
}

# ---------------------------------------------------------------------------------------------
# Commands
# ---------------------------------------------------------------------------------------------
require_root() { [ "$(id -u)" -eq 0 ] || { echo "run as root (ip netns, apt-get)" >&2; exit 1; }; }

cmd_start() {
  require_root
  mkdir -p "$RUN" "$OUT" "$ARTIFACTS"
  step_packages
  step_namespace
  if alive desktop; then
    note "SyvoLio.exe already runs: publish and install skipped (\`$0 stop\` first to rebuild)"
  elif [ "${SYVOLIO_NO_PUBLISH:-}" = 1 ]; then
    note "SYVOLIO_NO_PUBLISH=1: publish and install skipped"
    step_prefix
  else
    step_publish
    step_prefix
    step_install
    step_register
  fi
  step_dns
  step_control
  step_xvfb
  step_desktop
  print_help_after_start
}

cmd_stop() {
  require_root
  say "stop"
  local f name pid
  for f in "$RUN"/*.pid; do
    [ -f "$f" ] || continue
    name="$(basename "$f" .pid)"; pid="$(cat "$f")"
    if kill -0 "$pid" 2>/dev/null; then
      kill -TERM -- "-$pid" 2>/dev/null || kill -TERM "$pid" 2>/dev/null || true
      for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
      kill -KILL -- "-$pid" 2>/dev/null || true
      note "$name (pid $pid) ended"
    fi
    rm -f "$f"
  done
  # Every Windows process of this prefix (the worker, the core, `exec` runs) ends with its wineserver.
  if [ -d "$WINEPREFIX" ] && has_ns "$NS"; then
    nsx wineserver -k 2>/dev/null || true
    note "wineserver of $WINEPREFIX ended"
  fi
}

cmd_status() {
  local f
  for f in "$RUN"/*.pid; do
    [ -f "$f" ] || continue
    if kill -0 "$(cat "$f")" 2>/dev/null; then echo "running: $(basename "$f" .pid) (pid $(cat "$f"))"
    else echo "gone:    $(basename "$f" .pid)"; fi
  done
  if has_ns "$NS"; then
    echo "namespace $NS:"; ip -n "$NS" -br addr; ip -n "$NS" route
  else echo "namespace $NS: absent"; fi
  echo "install folder: $INSTALL"
  find "$INSTALL" -maxdepth 1 \( -iname '*.exe' -o -iname '*.sys' -o -iname 'nfapi.dll' \) -printf '  %f\n' 2>/dev/null | sort || true
  interface_url 2>/dev/null | sed 's/^/interface: /' || true
}

cmd_shot() {
  require_root
  local file="${1:-$RUN/shot-$(date +%Y%m%d-%H%M%S).png}"
  DISPLAY="$XDISPLAY" nsx import -window root "$file"
  echo "$file"
}

cmd_browse() {
  require_root
  local url="${1:-}"
  [ -n "$url" ] || url="$(interface_url)" || { echo "no interface address in $RUN/desktop.log yet; pass one: $0 browse URL" >&2; exit 1; }
  # A fresh profile for each browser started here (the one a running browser uses is left alone).
  alive chromium || rm -rf "${RUN:?}/chromium-profile"
  # shellcheck disable=SC2046
  DISPLAY="$XDISPLAY" start_bg chromium / chromium $(chromium_flags "$RUN/chromium-profile") --window-size=1280,800 \
    --remote-debugging-port=9222 "$url"
  note "Chromium shows $url on $XDISPLAY (DevTools on 127.0.0.1:9222 inside $NS); \`$0 shot\` to see it"
}

cmd_teardown() {
  cmd_stop
  local n
  for n in "$NS" "$GW_NS"; do if has_ns "$n"; then ip netns del "$n"; note "namespace $n deleted"; fi; done
  rm -rf "/etc/netns/${NS:?}"
}

case "${1:-start}" in
  start)    cmd_start ;;
  stop)     cmd_stop ;;
  status)   cmd_status ;;
  shot)     shift; cmd_shot "$@" ;;
  url)      interface_url || { echo "no interface address in $RUN/desktop.log yet" >&2; exit 1; } ;;
  browse)   shift; cmd_browse "$@" ;;
  exec)     shift; require_root; DISPLAY="$XDISPLAY" exec ip netns exec "$NS" "$@" ;;
  teardown) cmd_teardown ;;
  -h|--help|help) sed -n '2,/^set -euo/p' "$0" | sed '$d; s/^# \{0,1\}//' ;;
  *) echo "unknown command: $1 (try --help)" >&2; exit 2 ;;
esac
