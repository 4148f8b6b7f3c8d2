# Stand-in for the home router: a NAT-PMP responder (RFC 6886) on 127.0.0.1 for runs and tests.
# Answers opcode 0 (external address), 1 (map UDP) and 2 (map TCP); lifetime 0 unmaps.
# Keeps its mappings in memory and prints one line "natpmp ready on 127.0.0.1:<port>" when ready.
import argparse
import socket
import struct
import time

parser = argparse.ArgumentParser(description="NAT-PMP stand-in for the home router")
parser.add_argument("--port", type=int, default=5351, help="UDP port to answer on (0 picks a free one)")
parser.add_argument("--external", default="127.0.0.1", help="the internet address the router reports")
parser.add_argument("--refuse", choices=["udp", "tcp", "all"], action="append", default=[],
                    help="refuse mappings of this protocol (result code 2, not authorized)")
args = parser.parse_args()

started = time.monotonic()
mappings = {}  # (opcode, internal port) -> (external port, expiry)
external = socket.inet_aton(args.external)

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", args.port))
print(f"natpmp ready on 127.0.0.1:{sock.getsockname()[1]}", flush=True)


def epoch():
    return int(time.monotonic() - started)


while True:
    data, peer = sock.recvfrom(64)
    if len(data) < 2:
        continue
    version, opcode = data[0], data[1]
    if version != 0:
        sock.sendto(struct.pack("!BBHI", 0, 128 + opcode, 1, epoch()), peer)
        continue
    if opcode == 0:
        sock.sendto(struct.pack("!BBHI4s", 0, 128, 0, epoch(), external), peer)
        print(f"external address asked by {peer[0]}:{peer[1]}", flush=True)
        continue
    if opcode not in (1, 2) or len(data) < 12:
        sock.sendto(struct.pack("!BBHI", 0, 128 + opcode, 5, epoch()), peer)
        continue
    internal, suggested, lifetime = struct.unpack("!HHI", data[4:12])
    name = "udp" if opcode == 1 else "tcp"
    if lifetime == 0:
        mappings.pop((opcode, internal), None)
        sock.sendto(struct.pack("!BBHIHHI", 0, 128 + opcode, 0, epoch(), internal, 0, 0), peer)
        print(f"unmapped {name} {internal}", flush=True)
        continue
    if name in args.refuse or "all" in args.refuse:
        sock.sendto(struct.pack("!BBHIHHI", 0, 128 + opcode, 2, epoch(), internal, 0, 0), peer)
        print(f"refused {name} {internal}", flush=True)
        continue
    ext = suggested or internal
    mappings[(opcode, internal)] = (ext, time.monotonic() + lifetime)
    sock.sendto(struct.pack("!BBHIHHI", 0, 128 + opcode, 0, epoch(), internal, ext, lifetime), peer)
    print(f"mapped {name} {internal} -> {ext} for {lifetime}s", flush=True)
