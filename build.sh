#!/bin/sh
# Builds the tray program, its tests and the stand-ins from stubs/ (the stand-ins and
# libkernel32.so go into the program's folder, src/bin/Debug/net48).
set -e
cd "$(dirname "$0")"
dotnet build tests/HydraDownloaderUI.Tests -nologo -v q
gcc -Wall -shared -fPIC -o src/bin/Debug/net48/libkernel32.so stubs/kernel32/kernel32.c
