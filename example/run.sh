#!/usr/bin/env bash
# Runs the example against the update service stand-in: builds, signs an update for the product
# ACC 1.0 of the stand-in's catalog, starts the stand-in on a free loopback port, runs the example
# into the given folder (default example-output), then stops the stand-in.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$(realpath -m "${1:-example-output}")
dotnet build "$root/Security.sln" -v q -nologo -clp:ErrorsOnly
work=$(mktemp -d)
trap 'kill $stub 2> /dev/null; rm -rf "$work"' EXIT
mkdir "$work/files"
seq 1 20000 | sed 's/^/Accounts 1.1 payload line /' > "$work/Accounts-1.1.msp"
bash "$root/stubs/UpdateService/sign-update.sh" "$work/Accounts-1.1.msp" "$work/files/accounts-1.1.zip"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mono "$root/stubs/UpdateService/bin/Debug/net48/UpdateService.exe" "http://127.0.0.1:$port/" "$root/stubs/UpdateService/catalog.xml" "$work/files" &
stub=$!
until (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do sleep 0.2; done
MONO_IOMAP=all xvfb-run -a mono "$root/example/bin/Debug/net48/Example.exe" "http://127.0.0.1:$port/au/services/UpdateService" ACC 1.0 "$out"
