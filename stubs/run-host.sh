#!/usr/bin/env bash
# Starts the host here, in the foreground, on http://localhost:5280 (the port in appsettings.json):
# builds it (the native Win32 stand-ins in stubs/native with it), starts the stand-in servers that are
# not running yet (the Samba AD DC in stubs/samba, the SNMP devices in stubs/snmp), points the host at
# them and keeps its LAN speed test discovery on the loopback broadcast. Run from any folder, the host
# takes its build folder as its content root, as the Windows service does, so the appsettings.json beside it applies.
set -euo pipefail
repo="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"

dotnet build "$repo/src/SysAdminTools.Host/SysAdminTools.Host.csproj" -v quiet -nologo >&2

if ! { [[ -f "$repo/stubs/samba/run/samba.pid" ]] && kill -0 "$(cat "$repo/stubs/samba/run/samba.pid")" 2>/dev/null; }; then
    "$repo/stubs/samba/samba.sh" start >&2
fi
if ! ls "$repo"/stubs/snmp/run/*/snmpd.pid >/dev/null 2>&1; then
    "$repo/stubs/snmp/devices.sh" start >&2
fi

# USERDNSDOMAIN=localhost and KRB5_CONFIG: the host's domain is the stand-in DC.
. "$repo/stubs/samba/run/env.sh"
export SpeedTest__AnnounceAddress=127.255.255.255
export SYSADMINTOOLS_EVENTLOG_DIR="${SYSADMINTOOLS_EVENTLOG_DIR:-$repo/tests/SysAdminTools.Modules.EventLogAnalyzer.Tests/EventLogs}"

build="$repo/src/SysAdminTools.Host/bin/Debug/net10.0"
exec dotnet "$build/SysAdminTools.Host.dll" --contentRoot="$build" "$@"
