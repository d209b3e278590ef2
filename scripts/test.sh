#!/usr/bin/env bash
# Builds the solution and runs all tests against a throwaway PostgreSQL cluster and the cloud
# stand-in, which are stopped whatever happens. Restore and build run with the process's own
# network settings; only the test process gets the stand-in's proxy and CA settings.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/services.sh

build_and_start

env "${STANDIN_CLIENT_ENV[@]}" dotnet test SOLVOTOR.slnx --no-build --nologo --blame-hang-timeout 10m
