#!/usr/bin/env bash
# Installs what the tests need (NuGet packages, Azurite), builds everything, starts Azurite and
# runs the tests. The server stand-in runs inside the test process.
set -euo pipefail
cd "$(dirname "$0")"
. ./services.sh
npm ci --no-audit --no-fund --loglevel=error
dotnet build EvleVia.sln
start_azurite
dotnet test tests/EvleVia.Tests --no-build
