#!/bin/sh
# Builds libuser32.so, the Linux stand-in for Windows' user32 (see user32.c).
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libuser32.so user32.c -lX11
