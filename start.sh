#!/bin/sh
# Starts the tray updater with the stand-ins from stubs/: builds, starts the update server
# stand-in on 127.0.0.1:$PORT (default 8080) serving stubs/updates, prepares $APSTHOME (default
# /tmp/hydra-home) with an empty client file and CheckDownloadLogin.exe, and starts the program.
# Arguments are handed to the program (once, interval=MINUTES).
set -e
cd "$(dirname "$0")"
./build.sh
program=src/bin/Debug/net48
port=${PORT:-8080}
export APSTHOME="${APSTHOME:-/tmp/hydra-home}"
mkdir -p "$APSTHOME"
: > "$APSTHOME/client.txt"
cp "$program/CheckDownloadLogin.exe" "$APSTHOME/"
mono stubs/UpdateServer/bin/UpdateServer.exe "http://127.0.0.1:$port/" stubs/updates &
server=$!
trap 'kill $server' EXIT
sleep 1
mono "$program/HydraDownloaderUI.exe" "url=http://127.0.0.1:$port/" "clientFile=$APSTHOME/client.txt" "$@"
