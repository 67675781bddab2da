#!/usr/bin/env bash
# Starts the app with its stand-ins: the server stand-in and Azurite in the background, the app
# (example/) in the foreground. Ctrl+C stops all of them.
set -euo pipefail
cd "$(dirname "$0")"
. ./services.sh
prepare
dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll --urls http://127.0.0.1:5080 &
PIDS+=($!)
wait_port 5080
export EVLEVIA_BACKEND_URL=http://127.0.0.1:5080/api
export EVLEVIA_FOTA_URL=http://127.0.0.1:5080/fota/fwUpdate-versions.json
export EVLEVIA_CICLOREGISTRO_URL=http://127.0.0.1:5080/cicloregistro
dotnet example/bin/Debug/net10.0/EvleVia.Example.dll
