#!/usr/bin/env bash
# Starts the tournament API stand-in on 127.0.0.1 with a fresh copy of its seed data, then the
# example server with the given config (default example/GaltaLor.json); the API stops when the
# server ends.
set -euo pipefail
cd "$(dirname "$0")/.."
out=$(dotnet build --nologo -v q 2>&1) || { echo "$out"; exit 1; }
rm -f example/state.json
dotnet stubs/TournamentApi/bin/Debug/net10.0/TournamentApi.dll --urls http://127.0.0.1:5080 \
  --key example-key --state example/state.json --Logging:LogLevel:Default=Warning &
api=$!
trap 'kill $api' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; do sleep 0.2; done
dotnet example/bin/Debug/net10.0/GaltaLor.Example.dll "$@"
