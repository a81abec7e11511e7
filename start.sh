#!/usr/bin/env bash
# Starts CalleVio on this machine: the CalleVio service stand-in on 127.0.0.1 (unless one already
# answers), a window manager (openbox), a notification area (trayer, reserving its strip) and a
# compositor (xcompmgr, for the dimmed overlays) when none runs, then the program with its arguments.
# Headless: xvfb-run -a -s "-screen 0 1280x800x24 -noreset" ./start.sh
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
port="${CALLEVIO_PORT:-5080}"
export CALLEVIO_API_BASE_URL="http://127.0.0.1:$port/api/"
export PATH="$root/stubs/explorer:$PATH"
export BROWSER="${BROWSER:-echo}"
[ -f "$root/src/bin/Debug/net48/CalleVio.exe" ] || dotnet build "$root/CalleVio.slnx" -v q
if ! curl -s -o /dev/null "http://127.0.0.1:$port/_store"; then
  dotnet "$root/stubs/server/bin/Debug/net10.0/CalleVio.StandIn.dll" --urls "http://127.0.0.1:$port" \
    --data "${CALLEVIO_SERVER_DATA:-$HOME/.local/share/CalleVio-service}" >>"${TMPDIR:-/tmp}/callevio-service.log" 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$port/_store" && break; sleep 0.2; done
fi
xprop -root _NET_SUPPORTING_WM_CHECK | grep -q 'window id' || { openbox & for _ in $(seq 50); do xprop -root _NET_SUPPORTING_WM_CHECK | grep -q 'window id' && break; sleep 0.2; done; }
xdotool search --class trayer >/dev/null || { trayer --edge bottom --align right --widthtype pixel --width 120 --height 32 --transparent false --SetDockType true --SetPartialStrut true & sleep 1; }
xcompmgr 2>/dev/null &   # ends at once where a compositor already runs
exec mono "$root/src/bin/Debug/net48/CalleVio.exe" "$@"
