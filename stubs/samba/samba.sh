#!/bin/bash
# Stand-in for the Active Directory domain controller and the SMB file server: Debian's Samba AD DC,
# provisioned as a throw-away domain (realm SAT.TEST, NetBIOS domain SAT, host dc1) in stubs/samba/run/,
# listening on 127.0.0.1 only. Serves the AD reporter and the lockout investigator over LDAP/Kerberos and
# the network storage scan over SMB ([share], user shareuser / Share-Pass-1).
#   samba.sh start   provision a fresh domain, start samba, create the test data, write run/env.sh
#   samba.sh stop    stop samba
# After start: `. stubs/samba/run/env.sh` sets KRB5_CONFIG (a krb5.conf whose client keytab is the
# reader account's) and USERDNSDOMAIN=localhost, which points the host at this DC.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$HERE/run"
CONF="$RUN/etc/smb.conf"
PYTHON=/usr/bin/python3
ADMIN_PASS='Admin-Pass-1'
USER_PASS='User-Pass-1'

stop() {
    local pid
    if [[ -f "$RUN/samba.pid" ]]; then
        pid="$(cat "$RUN/samba.pid")"
        if kill -0 "$pid" 2>/dev/null; then
            kill -TERM "$pid"
            for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
            kill -0 "$pid" 2>/dev/null && kill -KILL "$pid"
        fi
        rm -f "$RUN/samba.pid"
    fi
}

# Windows FILETIME (100 ns ticks since 1601) of N days ago.
filetime_days_ago() { echo $(( ( $(date +%s) - $1 * 86400 + 11644473600 ) * 10000000 )); }

# Writes attributes into the domain partition past samba's modules (pwdLastSet, which they limit to 0/-1).
# Samba must not be running. Usage: set_raw DN attr value
set_raw() {
    printf 'dn: %s\nchangetype: modify\nreplace: %s\n%s: %s\n-\n' "$1" "$2" "$2" "$3" |
        ldbmodify -H "$RUN/private/sam.ldb.d/DC=SAT,DC=TEST.ldb" >/dev/null
}

bad_logons() { # user count
    for _ in $(seq "$2"); do
        smbclient "//127.0.0.1/share" -U "SAT\\$1%Wrong-Pass-0" -c ls >/dev/null 2>&1 || true
    done
}

run_samba() {
    setsid samba -s "$CONF" -F --debug-stdout -d 1 </dev/null >>"$RUN/log/samba.out" 2>&1 &
    echo $! >"$RUN/samba.pid"
    local port ok
    for _ in $(seq 150); do
        ok=1
        for port in 389 88 445; do
            ss -Hltn "sport = :$port" | grep -q '127.0.0.1' || ok=0
        done
        (( ok )) && break
        kill -0 "$(cat "$RUN/samba.pid")" 2>/dev/null || return 1
        sleep 0.2
    done
    (( ok )) || return 1
    for _ in $(seq 20); do
        smbclient //127.0.0.1/share -U 'SAT\shareuser%Share-Pass-1' -c ls >/dev/null 2>&1 && return 0
        sleep 0.5
    done
    return 1
}

start() {
    stop
    rm -rf "$RUN"
    mkdir -p "$RUN/log" "$RUN/share/reports"
    : >"$RUN/empty.conf"

    "$PYTHON" /usr/bin/samba-tool domain provision -s "$RUN/empty.conf" --targetdir="$RUN" \
        --realm=SAT.TEST --domain=SAT --host-name=dc1 --server-role=dc --dns-backend=NONE \
        --adminpass="$ADMIN_PASS" \
        --option="interfaces=127.0.0.1" --option="bind interfaces only=yes" \
        --option="log file=$RUN/log/log.%m" --option="pid directory=$RUN/run" \
        --option="ncalrpc dir=$RUN/run/ncalrpc" --option="ntp signd socket directory=$RUN/run/ntp_signd" \
        --option="printcap name=/dev/null" --option="disable spoolss=yes" >"$RUN/log/provision.log" 2>&1

    sed -i 's|^\[global\]|&\n\tload printers = no\n\tserver services = s3fs, ldap, kdc, winbindd|' "$CONF"
    printf '\n[share]\n\tpath = %s\n\tread only = no\n' "$RUN/share" >>"$CONF"

    # The file share: a few files in a subfolder, writable by domain users.
    printf 'Quarterly storage report\n' >"$RUN/share/reports/q1.txt"
    head -c 4096 /dev/zero >"$RUN/share/reports/q2.bin"
    printf 'name,size\nq1.txt,25\n' >"$RUN/share/reports/index.csv"
    printf 'Share root\n' >"$RUN/share/readme.txt"
    chmod -R a+rwX "$RUN/share"

    "$PYTHON" "$HERE/testdata.py" "$CONF" "$USER_PASS" $(hostname) $(hostname -f 2>/dev/null || true)
    "$PYTHON" /usr/bin/samba-tool domain exportkeytab "$RUN/reader.keytab" --principal=reader@SAT.TEST \
        -s "$CONF" >>"$RUN/log/provision.log" 2>&1
    # Passwords under the 42-day maximum age: one expired 8 days ago, one expiring in 7 days.
    set_raw "CN=expired.pass,CN=Users,DC=sat,DC=test" pwdLastSet "$(filetime_days_ago 50)"
    set_raw "CN=expiring.pass,CN=Users,DC=sat,DC=test" pwdLastSet "$(filetime_days_ago 35)"
    cat >"$RUN/krb5.conf" <<EOF
[libdefaults]
    default_realm = SAT.TEST
    dns_lookup_kdc = false
    dns_lookup_realm = false
    rdns = false
    default_client_keytab_name = FILE:$RUN/reader.keytab
    default_ccache_name = FILE:$RUN/krb5cc

[realms]
    SAT.TEST = {
        kdc = 127.0.0.1
    }

[domain_realm]
    localhost = SAT.TEST
EOF
    cat >"$RUN/env.sh" <<EOF
export KRB5_CONFIG='$RUN/krb5.conf'
export USERDNSDOMAIN=localhost
EOF

    # Ready when 389/88/445 listen and the share takes a logon (winbindd maps the user); one restart if not.
    run_samba || { stop; run_samba; } || { tail -20 "$RUN/log/samba.out" >&2; echo "samba did not start" >&2; exit 1; }

    # Real bad logons: one account locked, one with a couple of failures below the threshold.
    bad_logons locked.user 3
    bad_logons bad.logons 2
    echo "samba AD DC up (pid $(cat "$RUN/samba.pid")); . $RUN/env.sh"
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
