#!/usr/bin/env bash
# Builds the program and its tests and runs every test under Mono and xvfb-run, with the licence
# server's stand-in running and a fresh home folder, so the user's own licence state is untouched.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/tests/Transcriber.Tests.csproj" -nologo -v q
out="$here/tests/bin/Debug/net48"
ln -sfn "$here/stubs/runtime" "$out/runtime"
export HOME=$(mktemp -d)
coproc server { exec python3 -u "$here/stubs/license_server.py" 2>/dev/null; }
trap 'kill $server_PID 2>/dev/null; rm -rf "$HOME"' EXIT
read -r _ <&"${server[0]}" || true
xvfb-run -a mono "$out/xunit.console.exe" "$out/Transcriber.Tests.dll" -noshadow "$@"
