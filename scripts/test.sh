#!/usr/bin/env bash
# Builds the solution and runs all tests against a throwaway PostgreSQL cluster, which is stopped
# whatever happens. Restore and build run with the process's own network settings.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/services.sh

dotnet build SOLVOTOR.slnx --nologo -v quiet

trap stop_services EXIT
start_postgres

dotnet test SOLVOTOR.slnx --no-build --nologo --blame-hang-timeout 10m
