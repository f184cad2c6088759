#!/usr/bin/env python3
# Stand-in for the public DNS resolvers that Net.Benchmark / Net.QueryMs query (UDP port 53), on
# loopback addresses only: usage dns_server.py <addr> [<addr> ...] (each 127.x.x.x).
# It answers as an authoritative server for this machine's names: A queries for a name in
# /etc/hosts or $VELNELIX_STATE/hosts get its IPv4 addresses, other names NXDOMAIN; every reply
# carries the query's ID and question. Nothing is forwarded off the machine.
import ipaddress, os, select, socket, struct, sys

STATE = os.environ.get("VELNELIX_STATE") or ".run/state"

def hosts():
    names = {}
    for path in ("/etc/hosts", os.path.join(STATE, "hosts")):
        try:
            with open(path) as f:
                for line in f:
                    parts = line.split("#")[0].split()
                    if len(parts) > 1 and ":" not in parts[0]:
                        for n in parts[1:]: names.setdefault(n.lower().rstrip("."), []).append(parts[0])
        except OSError:
            pass
    return names

def reply(q):
    if len(q) < 12: return None
    qid, flags, qd = struct.unpack(">HHH", q[:6])
    if flags & 0x8000: return None                              # a response, not a query
    head = lambda rcode, an: struct.pack(">HHHHHH", qid, 0x8400 | (flags & 0x0100) | rcode, 1, an, 0, 0)
    if (flags >> 11) & 0xF: return struct.pack(">HHHHHH", qid, 0x8004 | (flags & 0x7900), 0, 0, 0, 0)  # NOTIMP
    i, labels = 12, []
    try:
        while q[i]:
            if q[i] > 63: raise IndexError
            labels.append(q[i + 1:i + 1 + q[i]].decode("ascii")); i += 1 + q[i]
        qtype, qclass = struct.unpack(">HH", q[i + 1:i + 5])
    except (IndexError, UnicodeDecodeError, struct.error):
        return struct.pack(">HHHHHH", qid, 0x8001 | (flags & 0x0100), 0, 0, 0, 0)  # FORMERR
    if qd != 1: return struct.pack(">HHHHHH", qid, 0x8001 | (flags & 0x0100), 0, 0, 0, 0)
    question = q[12:i + 5]
    addrs = hosts().get(".".join(labels).lower())
    if addrs is None: return head(3, 0) + question               # NXDOMAIN
    if qtype != 1 or qclass != 1: return head(0, 0) + question   # the name has no such record
    answers = b"".join(struct.pack(">HHHIH", 0xC00C, 1, 1, 60, 4) + ipaddress.IPv4Address(a).packed for a in addrs)
    return head(0, len(addrs)) + question + answers

socks = []
for addr in sys.argv[1:]:
    if not ipaddress.IPv4Address(addr).is_loopback: sys.exit("loopback addresses only: " + addr)
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.bind((addr, 53)); socks.append(s)
while True:
    for s in select.select(socks, [], [])[0]:
        data, peer = s.recvfrom(512)
        r = reply(data)
        if r: s.sendto(r, peer)
