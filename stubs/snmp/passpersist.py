#!/usr/bin/python3
# Stand-in for the MIB tables a real switch or router serves (interfaces, ipAddrTable,
# ipNetToMediaTable, BRIDGE-MIB, LLDP-MIB, CISCO-CDP-MIB), which Debian's snmpd lacks: an snmpd
# pass_persist handler answering GET and GETNEXT under one subtree from a device's data file.
# Usage (from snmpd.conf): pass_persist ROOT /usr/bin/python3 passpersist.py DATAFILE ROOT
# Data file lines: "OID TYPE VALUE" (TYPE as pass_persist writes it: integer, gauge, counter,
# timeticks, ipaddress, objectid, string, octet); '#' starts a comment.
import sys


def key(oid):
    return tuple(int(arc) for arc in oid.strip().strip('.').split('.') if arc)


def load(path, root):
    rows = {}
    with open(path, encoding='utf-8') as data:
        for line in data:
            line = line.strip()
            if not line or line.startswith('#'):
                continue
            oid, kind, value = (line.split(None, 2) + [''])[:3]
            k = key(oid)
            if k[:len(root)] == root:
                rows[k] = (kind, value)
    return rows


def main():
    path, root = sys.argv[1], key(sys.argv[2])
    rows = load(path, root)
    ordered = sorted(rows)
    out = sys.stdout

    def answer(k):
        kind, value = rows[k]
        out.write('.' + '.'.join(map(str, k)) + '\n' + kind + '\n' + value + '\n')

    for command in sys.stdin:
        command = command.strip().lower()
        if command == 'ping':
            out.write('PONG\n')
        elif command == 'get':
            k = key(sys.stdin.readline())
            answer(k) if k in rows else out.write('NONE\n')
        elif command == 'getnext':
            k = key(sys.stdin.readline())
            following = [o for o in ordered if o > k]
            answer(following[0]) if following else out.write('NONE\n')
        elif command == 'set':
            sys.stdin.readline()
            sys.stdin.readline()
            out.write('not-writable\n')
        elif command == '':
            break
        else:
            out.write('NONE\n')
        out.flush()


if __name__ == '__main__':
    main()
