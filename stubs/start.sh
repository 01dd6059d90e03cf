#!/usr/bin/env bash
# The start: builds, runs the stub gPodder server in the background on 127.0.0.1, then the phone host,
# which reads one action a line from standard input. Usage: bash stubs/start.sh [port]
set -e
cd "$(dirname "$0")/.."
port=${1:-5080}
build=$(dotnet build PodcastPlayer.sln -nologo -v q 2>&1) || { echo "$build" >&2; exit 1; }
dotnet stubs/GPodderServer/bin/Debug/net10.0/GPodderServer.dll "$port" >/dev/null &
server=$!
trap 'kill $server' EXIT
dotnet stubs/PhoneHost/bin/Debug/net10.0/PhoneHost.dll --gpodder "http://127.0.0.1:$port"
