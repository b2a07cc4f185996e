#!/usr/bin/env bash
# Builds, starts the lock server stand-in, runs the host example against it with the jobs given, then stops the server.
# Usage: bash stubs/run-example.sh [jobs...]   (see stubs/HostExample/Program.cs; default: refresh choices commands invoke 1 DoorId=101 persist)
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8443}
dotnet build VisionlinePlugin.sln -v quiet -nologo >/dev/null
dotnet stubs/LockServer/bin/Debug/net10.0/LockServer.dll "$port" < /dev/null &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/"$port") 2>/dev/null && break; sleep 0.2; done
[ $# -gt 0 ] || set -- refresh choices commands invoke 1 DoorId=101 persist
mono stubs/HostExample/bin/Debug/net48/HostExample.exe 127.0.0.1 "$port" admin secret "$@"
