#!/bin/sh
# Stand-in network devices for the SNMP topology tool: one Debian snmpd per file in devices/,
# each on its own 127.0.0.x:161 (root needed), serving its system group from NAME.conf and its
# interfaces, ipAddrTable, ipNetToMediaTable, BRIDGE-MIB, LLDP-MIB and CDP tables from NAME.oids
# through passpersist.py. Community "public". State (configs, pids, logs) goes under run/.
# Usage: devices.sh start|stop   (needs the Debian packages snmpd and python3)
set -eu
HERE=$(cd "$(dirname "$0")" && pwd)
RUN="$HERE/run"
PYTHON=/usr/bin/python3
export MIBS=
export SNMP_PERSISTENT_DIR="$RUN/persist"

start() {
    stop
    mkdir -p "$RUN/persist"
    for conf in "$HERE"/devices/*.conf; do
        name=$(basename "$conf" .conf)
        oids="$HERE/devices/$name.oids"
        dir="$RUN/$name"
        mkdir -p "$dir"
        {
            cat "$conf"
            echo "rocommunity public 127.0.0.0/8 -V devview"
            for tree in .1.3.6.1.2.1.1 .1.3.6.1.2.1.2 .1.3.6.1.2.1.4.20 .1.3.6.1.2.1.4.22 \
                        .1.3.6.1.2.1.17 .1.0.8802.1.1.2 .1.3.6.1.4.1.9.9.23; do
                echo "view devview included $tree"
            done
            echo "dontLogTCPWrappersConnects yes"
            # Interfaces override the built-in module, so they need the higher priority (-p 1).
            for tree in .1.3.6.1.2.1.2.1 .1.3.6.1.2.1.2.2; do
                echo "pass_persist -p 1 $tree $PYTHON $HERE/passpersist.py $oids $tree"
            done
            for tree in .1.3.6.1.2.1.4.20 .1.3.6.1.2.1.4.22 .1.3.6.1.2.1.17 .1.0.8802.1.1.2 .1.3.6.1.4.1.9.9.23; do
                echo "pass_persist $tree $PYTHON $HERE/passpersist.py $oids $tree"
            done
        } > "$dir/snmpd.conf"
        /usr/sbin/snmpd -C -c "$dir/snmpd.conf" -I -smux,ip -p "$dir/snmpd.pid" -Lf "$dir/snmpd.log"
    done
    # Wait until every device answers sysName.
    for conf in "$HERE"/devices/*.conf; do
        address=$(sed -n 's/^agentaddress udp:\([0-9.]*\):161/\1/p' "$conf")
        tries=0
        until snmpget -v2c -c public -t 0.5 -r 0 "$address" .1.3.6.1.2.1.1.5.0 >/dev/null 2>&1; do
            tries=$((tries + 1))
            [ "$tries" -lt 20 ] || { echo "snmpd on $address did not answer" >&2; exit 1; }
        done
        echo "$(basename "$conf" .conf) answering on $address"
    done
}

stop() {
    pids=""
    for pidfile in "$RUN"/*/snmpd.pid; do
        [ -f "$pidfile" ] || continue
        pids="$pids $(cat "$pidfile")"
        rm -f "$pidfile"
    done
    [ -n "$pids" ] || return 0
    kill $pids 2>/dev/null || true
    # snmpd takes a few seconds to close its pass_persist helpers; wait so port 161 is free again.
    tries=0
    for pid in $pids; do
        while kill -0 "$pid" 2>/dev/null && [ "$tries" -lt 100 ]; do sleep 0.1; tries=$((tries + 1)); done
    done
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
