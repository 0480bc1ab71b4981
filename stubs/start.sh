#!/usr/bin/env bash
# Starts the stand-ins for a run by hand: the outside servers (Seerr + TMDB, stubs/OutsideServers) on 127.0.0.1:5055
# in the background, and the Emby host (stubs/EmbyHost) in the foreground; Ctrl+C stops both. Arguments go to the host:
#   stubs/start.sh [--port 8096] [--data ./.embyhost-data] [--library stubs/EmbyHost/library.json]
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/EmbyHost/EmbyHost.csproj -nologo -v q -clp:"NoSummary;ErrorsOnly"
outside=""
if [ -f stubs/OutsideServers/OutsideServers.csproj ]; then
  dotnet build stubs/OutsideServers/OutsideServers.csproj -nologo -v q -clp:"NoSummary;ErrorsOnly"
  dotnet stubs/OutsideServers/bin/Debug/net10.0/OutsideServers.dll --port 5055 &
  outside=$!
  trap 'kill "$outside" 2>/dev/null || true; wait "$outside" 2>/dev/null || true' EXIT
fi
export MIDARA_TMDB_URL=http://127.0.0.1:5055
dotnet stubs/EmbyHost/bin/Debug/net10.0/EmbyHost.dll "$@"
