#!/usr/bin/env bash
# Starts the game on the console device: the server stand-in on 127.0.0.1:5080 (log in FOLDER/server.log,
# unless one already runs there), then the platform head in FOLDER (default run/) with stdin passed through.
# A second player: ./run.sh run2 in another terminal, against the same server.
set -e
cd "$(dirname "$0")"
dir=${1:-run}
dotnet build DoDaWord.sln -nologo -v q > /dev/null
mkdir -p "$dir"
server=
if ! (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; then
  dotnet stubs/GameServer/bin/Debug/net10.0/GameServer.dll --urls http://127.0.0.1:5080 > "$dir/server.log" 2>&1 &
  server=$!
  trap 'kill $server' EXIT
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 0.2; done
fi
[ -f "$dir/settings.json" ] || echo '{ "ServerUri": "http://127.0.0.1:5080/" }' > "$dir/settings.json"
cd "$dir"
dotnet "$OLDPWD/platform/bin/Debug/net10.0/DoDaWord.Platform.dll"
