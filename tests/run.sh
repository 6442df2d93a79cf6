#!/usr/bin/env bash
# Builds everything (the native stand-ins with it) and runs every test: starts the stand-in servers
# (the Samba AD DC, the SNMP devices), runs each test project, then the tray's scripted run under Xvfb,
# stops the servers, and ends with one "N passed, N failed" line. Exits non-zero when anything fails.
set -uo pipefail
repo="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$repo"

dotnet build SysAdminTools.slnx -nologo -v quiet || exit 1

trap 'stubs/snmp/devices.sh stop >/dev/null 2>&1; stubs/samba/samba.sh stop >/dev/null 2>&1' EXIT
stubs/samba/samba.sh start || exit 1
stubs/snmp/devices.sh start || exit 1

# No in-process host sends its discovery hellos off this machine.
export SpeedTest__AnnounceAddress=127.255.255.255

passed=0 failed=0
count() {
    local summary
    summary="$(grep -E '(Passed|Failed)!.*Failed: +[0-9]+, Passed: +[0-9]+' "$1" | tail -1)"
    if [[ -z "$summary" ]]; then
        failed=$((failed + 1))
        return
    fi
    failed=$((failed + $(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary")))
    passed=$((passed + $(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")))
}

log="$(mktemp)"
for project in tests/*/*.Tests.csproj; do
    case "$project" in
        # The directory tools run as a domain member of the stand-in DC.
        *AdReporter*|*LockoutInvestigator*)
            (. stubs/samba/run/env.sh && dotnet test "$project" --no-build -nologo) 2>&1 | tee "$log" ;;
        *)
            dotnet test "$project" --no-build -nologo 2>&1 | tee "$log" ;;
    esac
    count "$log"
done

bash tests/tray/run.sh 2>&1 | tee "$log"
tray="$(grep -E '^tray: [0-9]+ passed, [0-9]+ failed' "$log" | tail -1)"
if [[ -n "$tray" ]]; then
    passed=$((passed + $(sed -E 's/^tray: ([0-9]+) passed.*/\1/' <<<"$tray")))
    failed=$((failed + $(sed -E 's/.* ([0-9]+) failed.*/\1/' <<<"$tray")))
else
    failed=$((failed + 1))
fi
rm -f "$log"

echo "$passed passed, $failed failed"
[[ $failed -eq 0 && $passed -gt 0 ]]
