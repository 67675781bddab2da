#!/usr/bin/env bash
# Installs what the tests need (NuGet packages, Azurite), builds everything, starts Azurite and
# runs the tests. The server stand-in runs inside the test process.
set -euo pipefail
cd "$(dirname "$0")"
. ./services.sh
prepare
dotnet test tests/EvleVia.Tests --no-build
