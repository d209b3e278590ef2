#!/usr/bin/env bash
# Runs the example caller (example/SOLVOTOR.Example) against this machine's stand-ins: builds,
# starts PostgreSQL with the schema and the cloud stand-in, runs the example with the stand-in's
# proxy and CA settings and the seed's Azure and MyCP credentials for its process alone, and stops
# what it started whatever happens.
# Usage: bash scripts/start.sh [region] [stage] [MyCP subscription GUID]
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/services.sh

build_and_start

env "${STANDIN_CLIENT_ENV[@]}" \
    Azure__TenantId=7f3c2a10-5b4d-4e6f-9a8b-1c2d3e4f5a6b Azure__ClientId=environment-management Azure__ClientSecret=stand-in-client-secret \
    MyCP__Username=automation@solvotor.example MyCP__Password=stand-in-password \
    dotnet example/SOLVOTOR.Example/bin/Debug/net10.0/SOLVOTOR.Example.dll \
    "${1:-EastUs}" "${2:-Sandbox}" "${3:-5ab1c0de-0000-4000-8000-000000000001}"
