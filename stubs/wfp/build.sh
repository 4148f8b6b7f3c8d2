#!/usr/bin/env bash
# Builds the fwpuclnt.dll stand-in; .NET finds it for [DllImport("fwpuclnt.dll")] as
# fwpuclnt.dll.so when LD_LIBRARY_PATH holds this folder.
set -euo pipefail
cd "$(dirname "$0")"
cc -shared -fPIC -o fwpuclnt.dll.so fwpuclnt.c
