#!/usr/bin/env python3
# Stand-in for the public IP services ("what is my IP") that PublicIpProbe asks.
# Runs N HTTP services on 127.0.0.1 (default two, so the 2-of-N consensus has two answers); each
# answers any GET with the caller's address as plain text.
#   ipecho.py [--services N] [--port P ...] [--address A]
# --port fixes the ports (default: free ports); --address answers A instead of the caller's address.
# Each line read on stdin changes the answer from then on: an address, or an empty line for the
# caller's address again, and is acknowledged with an "answer ..." line. Prints one
# "ipecho http://127.0.0.1:PORT/" line per service, then "ready".
import argparse
import http.server
import sys
import threading

answer = {"address": None}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = ((answer["address"] or self.client_address[0]) + "\n").encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--services", type=int, default=2)
    parser.add_argument("--port", type=int, action="append", default=[])
    parser.add_argument("--address")
    args = parser.parse_args()
    answer["address"] = args.address or None
    ports = args.port + [0] * max(0, args.services - len(args.port))
    for port in ports:
        server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
        threading.Thread(target=server.serve_forever, daemon=True).start()
        print(f"ipecho http://127.0.0.1:{server.server_address[1]}/", flush=True)
    print("ready", flush=True)
    for line in sys.stdin:
        answer["address"] = line.strip() or None
        print("answer " + (answer["address"] or "caller"), flush=True)
    # stdin closed: keep serving until killed.
    threading.Event().wait()


if __name__ == "__main__":
    main()
