#!/usr/bin/env bash
# STAND-IN build: compiles nfapi.c (the stand-in for the NetFilter driver's user-mode library,
# not the real nfapi.dll) into <output-dir>/nfapi.dll for x64 Windows with Debian's mingw-w64.
# Usage: stubs/nfapi/build.sh <output-dir>
# Installs the cross compiler with apt-get when it is missing and this runs as root.
set -euo pipefail
if [ $# -ne 1 ]; then echo "usage: $0 <output-dir>" >&2; exit 2; fi
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="$1"
cc=x86_64-w64-mingw32-gcc
if ! command -v "$cc" >/dev/null; then
  if [ "$(id -u)" -ne 0 ]; then echo "$cc is missing: apt-get install gcc-mingw-w64-x86-64" >&2; exit 1; fi
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq gcc-mingw-w64-x86-64 binutils-mingw-w64-x86-64 >/dev/null
fi
mkdir -p "$out"
# cdecl on x64 has no name decoration; -static-libgcc keeps the DLL's imports to KERNEL32 and the C runtime.
"$cc" -std=c11 -O2 -Wall -Wextra -Werror -shared -static-libgcc -s \
  -o "$out/nfapi.dll" "$here/nfapi.c"
echo "built $out/nfapi.dll"
