#!/usr/bin/env bash
# Scripted run of the tray (src/SysAdminTools.Tray, net48 build under Mono): starts Xvfb and a tray host (trayer), starts
# the tray with the stand-in sc.exe (stubs/sc) first on PATH, checks that its icon docks, uses Start service
# and Stop service through its menu (the stand-in records both and starts/stops the host with the README's
# start command), then Quit, which must end the process with exit code 0.
# Needs: mono-runtime libmono-system-windows-forms4.0-cil libmono-system-serviceprocess4.0-cil xvfb trayer
# xdotool x11-utils; the host built (stubs/run-host.sh runs it) and port 5280 free.
# TRAY_EXE overrides the tray to run (default: the Debug net48 build, built here when missing).
set -uo pipefail
repo="$(cd "$(dirname "$0")/../.." && pwd)"
exe="${TRAY_EXE:-$repo/src/SysAdminTools.Tray/bin/Debug/net48/SysAdminTools.Tray.exe}"
work="$(mktemp -d)"
export SC_STANDIN_RUN_DIR="$work/sc"
passed=0
xvfb_pid="" trayer_pid="" tray_pid=""

cleanup() {
    [ -f "$SC_STANDIN_RUN_DIR/SysAdminTools.pid" ] && "$repo/stubs/sc/sc.exe" stop SysAdminTools >/dev/null
    for pid in "$tray_pid" "$trayer_pid" "$xvfb_pid"; do
        [ -n "$pid" ] && kill "$pid" 2>/dev/null && wait "$pid" 2>/dev/null
    done
    rm -rf "$work"
}
trap cleanup EXIT

pass() { passed=$((passed + 1)); echo "ok: $1"; }
fail() {
    echo "FAILED: $1"
    for log in "$work/xvfb.log" "$work/trayer.log" "$work/tray.log" "$SC_STANDIN_RUN_DIR/sc.log" "$SC_STANDIN_RUN_DIR/host.log"; do
        [ -f "$log" ] && { echo "--- $log"; tail -n 20 "$log"; }
    done
    echo "tray: $passed passed, 1 failed"
    exit 1
}
# wait_for SECONDS COMMAND...: polls COMMAND every 0.2 s until it succeeds or SECONDS pass.
wait_for() {
    local deadline=$((SECONDS + $1)); shift
    until "$@"; do [ "$SECONDS" -ge "$deadline" ] && return 1; sleep 0.2; done
}
host_answers() { (exec 3<>/dev/tcp/127.0.0.1/5280) 2>/dev/null; }
host_gone() { ! host_answers; }
logged() { grep -q -- "$1" "$SC_STANDIN_RUN_DIR/sc.log" 2>/dev/null; }
viewable_windows() {
    xwininfo -root -children | grep -o '^ *0x[0-9a-f]*' | while read -r w; do
        xwininfo -id "$w" 2>/dev/null | grep -q 'IsViewable' && echo "$w"
    done
}
# menu ITEM_INDEX: right-clicks the icon, waits for the menu to show, picks the item (1 = first) by keyboard.
menu() {
    local before
    before="$(viewable_windows)"
    xdotool mousemove "$icon_x" "$icon_y" click 3
    wait_for 10 menu_shown "$before" || fail "the menu did not open"
    sleep 0.3
    for _ in $(seq "$1"); do xdotool key Down; sleep 0.1; done
    xdotool key Return
}
menu_shown() { [ -n "$(comm -13 <(sort <<<"$1") <(viewable_windows | sort))" ]; }

host_answers && fail "port 5280 is already in use; stop the host first"
if [ ! -f "$exe" ]; then
    dotnet build "$repo/src/SysAdminTools.Tray/SysAdminTools.Tray.csproj" -f net48 -nologo -v q || fail "the net48 build failed"
fi

# Xvfb on a free display from 100 up (away from the low numbers other X servers on the machine take).
start_xvfb() {
    local display
    for display in $(seq $((100 + $$ % 100)) 299); do
        [ -e "/tmp/.X$display-lock" ] && continue
        Xvfb ":$display" -screen 0 800x600x24 -nolisten tcp >"$work/xvfb.log" 2>&1 &
        xvfb_pid=$!
        export DISPLAY=":$display"
        for _ in $(seq 50); do
            kill -0 "$xvfb_pid" 2>/dev/null || break
            xwininfo -root >/dev/null 2>&1 && return 0
            sleep 0.2
        done
        kill "$xvfb_pid" 2>/dev/null; wait "$xvfb_pid" 2>/dev/null; xvfb_pid=""
    done
    return 1
}
start_xvfb || fail "Xvfb did not start"

trayer --edge bottom --align right --widthtype request --height 32 --SetDockType false --transparent false \
    --tint 0x808080 >"$work/trayer.log" 2>&1 &
trayer_pid=$!
panel_window() { xwininfo -root -tree | grep '"panel": ("panel" "trayer")' | grep -o '0x[0-9a-f]*' | head -n 1; }
panel_shown() { [ -n "$(panel_window)" ]; }
wait_for 15 panel_shown || fail "trayer did not start"
panel="$(panel_window)"

PATH="$repo/stubs/sc:$PATH" MONO_LOG_LEVEL=debug MONO_LOG_MASK=io-layer-process mono "$exe" >"$work/tray.log" 2>&1 &
tray_pid=$!

# The docked icon: the XEmbed client window inside trayer's panel.
docked_icon() {
    xwininfo -tree -id "$panel" | grep -o '0x[0-9a-f]*' | while read -r w; do
        xprop -id "$w" _XEMBED_INFO 2>/dev/null | grep -q '= ' && echo "$w"
    done | head -n 1
}
icon=""
for _ in $(seq 150); do
    icon="$(docked_icon)"; [ -n "$icon" ] && break
    kill -0 "$tray_pid" 2>/dev/null || fail "the tray exited before its icon docked"
    sleep 0.2
done
[ -n "$icon" ] || fail "the tray icon did not dock in trayer"
eval "$(xdotool getwindowgeometry --shell "$icon")"
icon_x=$((X + WIDTH / 2)) icon_y=$((Y + HEIGHT / 2))
pass "the icon docked in the tray host (window $icon, ${WIDTH}x${HEIGHT} at $X,$Y)"

menu 2
wait_for 20 logged "start SysAdminTools" || fail "Start service did not reach sc.exe"
logged "start SysAdminTools -> 0" || fail "sc.exe start did not succeed"
wait_for 60 host_answers || fail "the host did not answer on http://localhost:5280 after Start service"
pass "Start service ran 'sc.exe start SysAdminTools' and the host answers"

menu 3
wait_for 20 logged "stop SysAdminTools" || fail "Stop service did not reach sc.exe"
logged "stop SysAdminTools -> 0" || fail "sc.exe stop did not succeed"
wait_for 20 host_gone || fail "the host still answers after Stop service"
pass "Stop service ran 'sc.exe stop SysAdminTools' and the host stopped"

menu 5
wait_for 20 bash -c '! kill -0 "$1" 2>/dev/null' _ "$tray_pid" || fail "Quit did not end the tray"
wait "$tray_pid"; code=$?
tray_pid=""
[ "$code" -eq 0 ] || fail "the tray exited with code $code after Quit"
pass "Quit ended the tray with exit code 0"
echo "tray: $passed passed, 0 failed"
