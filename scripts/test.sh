#!/usr/bin/env bash
# Builds the solution and runs all tests. Restore and build run with the process's own network
# settings (never through a stand-in's proxy).
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build SOLVOTOR.slnx --nologo -v quiet

dotnet test SOLVOTOR.slnx --no-build --nologo
