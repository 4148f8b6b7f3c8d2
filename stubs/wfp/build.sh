#!/usr/bin/env bash
# Builds the fwpuclnt.dll and iphlpapi.dll stand-ins; .NET finds them for [DllImport("fwpuclnt.dll")]
# and [DllImport("iphlpapi.dll")] as fwpuclnt.dll.so and iphlpapi.dll.so when LD_LIBRARY_PATH holds
# this folder.
set -euo pipefail
cd "$(dirname "$0")"
cc -shared -fPIC -o fwpuclnt.dll.so fwpuclnt.c
cc -shared -fPIC -o iphlpapi.dll.so iphlpapi.c
