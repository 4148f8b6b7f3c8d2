# Stand-in for the solvaDor split-tunnel driver (a device), for runs and tests off Windows. Not the
# driver: it routes nothing. Its "device" is a Unix socket at DEVICE, the path the client service
# finds in SOLVADOR_SPLIT_DEVICE; each connection is one write, the whole routing plan as one JSON
# document ({"apps": [...], "processes": [...]}). An empty write (the engine only opening the
# device) is no plan. The latest plan is kept in DEVICE.json, so a run can read what is routed.
# Prints one line "split driver ready on <DEVICE>" when ready.
import argparse
import json
import os
import socket
import sys

parser = argparse.ArgumentParser(description="split-tunnel driver stand-in")
parser.add_argument("device", help="path of the Unix socket that stands for the driver's device")
args = parser.parse_args()

if os.path.exists(args.device):
    os.remove(args.device)
sock = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
sock.bind(args.device)
sock.listen(16)
print(f"split driver ready on {args.device}", flush=True)

while True:
    conn, _ = sock.accept()
    with conn:
        data = b"".join(iter(lambda: conn.recv(65536), b""))
    if not data:
        continue
    try:
        plan = json.loads(data)
        if not isinstance(plan.get("apps"), list) or not isinstance(plan.get("processes"), list):
            raise ValueError("a plan has the lists apps and processes")
    except (ValueError, AttributeError) as error:
        print(f"refused a plan: {error}", file=sys.stderr, flush=True)
        continue
    with open(args.device + ".tmp", "w", encoding="utf-8") as handle:
        json.dump(plan, handle, indent=2)
    os.replace(args.device + ".tmp", args.device + ".json")
