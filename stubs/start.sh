#!/usr/bin/env bash
# Starts the stand-ins (MongoDB on 27017, Tarantool on 3301, terminology service on 5100) and then
# the service on http://127.0.0.1:5000, pointed at them. Usage: stubs/start.sh [DATA_DIR]
# DATA_DIR holds <database>/<collection>.json; without it a copy of stubs/example is used.
set -euo pipefail
cd "$(dirname "$0")/.."
DATA=${1:-$(mktemp -d)}
[ -n "${1:-}" ] || cp -r stubs/example/. "$DATA"
echo "data: $DATA"
dotnet build -v q stubs/StandIns
dotnet build -v q src/ECPIntegration
standin="dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
$standin mongo 27017 --data "$DATA" &
$standin tarantool 3301 &
$standin umkb 5100 "$DATA/codes.json" &
MONGO_DB_CNNSTR=mongodb://127.0.0.1:27017 UMKB_API_URL=http://127.0.0.1:5100 \
  dotnet run --no-build --project src/ECPIntegration --urls http://127.0.0.1:5000
