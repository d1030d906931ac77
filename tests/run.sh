#!/usr/bin/env bash
# Prepares MariaDB (installed and started where missing) with fresh test databases, then builds
# and runs the tests, which start the service themselves.
set -euo pipefail
cd "$(dirname "$0")/.."
RESET=1 schema/setup-db.sh gm_test game_test1 game_test2
dotnet test tests/ManagementService.Tests.csproj "$@"
