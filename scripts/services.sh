# Sourced by the project's scripts: starts and stops what the libraries need on this machine.
# start_postgres: a throwaway cluster in a temporary folder on a loopback port, run as the postgres
# user (initdb refuses root), with the database "environments" holding the library's schema. It
# exports POSTGRES_CONNECTION_STRING. start_standin: stubs/CloudStandIn (built before), its CA's PEM in
# a temporary folder; it exports STANDIN_CLIENT_ENV, the settings that point a client process at it
# (to be given to that process alone, never to restore or build). stop_services stops all that was
# started; build_and_start builds the solution (with the process's own network settings), then starts
# both and has them stopped when the calling script exits.

PROJECT_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
SCHEMA_FILE="$PROJECT_ROOT/001_SOLVOTORCalvaVexEnvironmentManag/src/DBToolkit/schema.sql"

start_postgres() {
    if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
    fi
    PG_BIN=$(dirname "$(ls -d /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
    PG_DIR=$(mktemp -d /tmp/solvotor-pg.XXXXXX)
    PG_PORT=${PG_PORT:-54329}
    chown postgres "$PG_DIR"
    as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
    as_postgres "$PG_BIN/initdb" -D "$PG_DIR/data" -U postgres -A trust >/dev/null
    as_postgres "$PG_BIN/pg_ctl" -D "$PG_DIR/data" -l "$PG_DIR/log" -w \
        -o "-h 127.0.0.1 -p $PG_PORT -k $PG_DIR" start >/dev/null
    "$PG_BIN/createdb" -h 127.0.0.1 -p "$PG_PORT" -U postgres environments
    "$PG_BIN/psql" -q -h 127.0.0.1 -p "$PG_PORT" -U postgres -d environments -v ON_ERROR_STOP=1 -f "$SCHEMA_FILE"
    export POSTGRES_CONNECTION_STRING="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=environments"
}

start_standin() {
    STANDIN_DIR=$(mktemp -d /tmp/solvotor-standin.XXXXXX)
    # AzCopy for the stand-in's download address: the npm package holds an x86-64 build only.
    local azcopy=""
    if [ "$(uname -m)" = x86_64 ]; then
        npm install --silent --no-save --no-audit --no-fund --prefix "$STANDIN_DIR/azcopy" @azure-tools/azcopy-linux@10.32.2 >/dev/null
        azcopy="$STANDIN_DIR/azcopy/node_modules/@azure-tools/azcopy-linux/dist/bin/azcopy_linux_amd64"
        if ! ldconfig -p | grep -q libsecret-1.so.0; then
            apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq libsecret-1-0 >/dev/null
        fi
    fi
    local proxy_port=${STANDIN_PROXY_PORT:-18080} https_port=${STANDIN_HTTPS_PORT:-18443}
    STANDIN_PROXY_PORT=$proxy_port STANDIN_HTTPS_PORT=$https_port STANDIN_CA_FILE="$STANDIN_DIR/ca.pem" STANDIN_DATA_DIR="$STANDIN_DIR/data" STANDIN_AZCOPY="$azcopy" \
        dotnet "$PROJECT_ROOT/stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll" >"$STANDIN_DIR/log" 2>&1 &
    STANDIN_PID=$!
    for _ in $(seq 1 100); do
        if [ -s "$STANDIN_DIR/ca.pem" ] && (exec 3<>"/dev/tcp/127.0.0.1/$https_port") 2>/dev/null; then break; fi
        kill -0 "$STANDIN_PID" 2>/dev/null || { cat "$STANDIN_DIR/log"; return 1; }
        sleep 0.2
    done
    STANDIN_CLIENT_ENV=(HTTPS_PROXY="http://127.0.0.1:$proxy_port" NO_PROXY="localhost,127.0.0.1" SSL_CERT_FILE="$STANDIN_DIR/ca.pem"
        AZCOPY_LOG_LOCATION="$STANDIN_DIR/azcopy-logs" AZCOPY_JOB_PLAN_LOCATION="$STANDIN_DIR/azcopy-plans")
}

stop_services() {
    if [ -n "${STANDIN_PID:-}" ]; then
        kill "$STANDIN_PID" 2>/dev/null && wait "$STANDIN_PID" 2>/dev/null
        echo "== stand-in log (requests it had no route for are marked 'No route')"
        grep -A1 -E "warn|fail" "$STANDIN_DIR/log" | head -n 40 || true
        rm -rf "$STANDIN_DIR"
    fi
    if [ -n "${PG_DIR:-}" ] && [ -d "$PG_DIR/data" ]; then
        as_postgres "$PG_BIN/pg_ctl" -D "$PG_DIR/data" -m fast -w stop >/dev/null || true
        rm -rf "$PG_DIR"
    fi
}

build_and_start() {
    dotnet build "$PROJECT_ROOT/SOLVOTOR.slnx" --nologo -v quiet -clp:ErrorsOnly
    trap stop_services EXIT
    start_postgres
    start_standin
}
