#!/usr/bin/env bash
# Starts the transcriber: builds it if needed, runs the licence server's stand-in in the background
# while the program runs, puts the Explorer stand-in on PATH and the Python runtime's stand-in
# beside the exe, and opens the program on $DISPLAY, or under xvfb-run where none is set.
# Arguments are handed on: ./start.sh --preview FILE.png, ./start.sh --preview-license FILE.png.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src/Transcriber.csproj" -nologo -v q >&2
out="$here/src/bin/Debug/net48"
ln -sfn "$here/stubs/runtime" "$out/runtime"
export PATH="$here/stubs:$PATH"
coproc server { exec python3 -u "$here/stubs/license_server.py" 2>/dev/null; }
trap 'kill $server_PID 2>/dev/null' EXIT
read -r _ <&"${server[0]}" || true
if [ -n "${DISPLAY:-}" ]; then mono "$out/Transcriber.exe" "$@"; else xvfb-run -a mono "$out/Transcriber.exe" "$@"; fi
