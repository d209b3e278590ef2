# Sourced by the project's scripts: starts and stops what the libraries need on this machine.
# start_postgres: a throwaway cluster in a temporary folder on a loopback port, run as the postgres
# user (initdb refuses root), with the database "environments" holding the library's schema. It
# exports POSTGRES_CONNECTION_STRING. stop_services stops all that was started.

SCHEMA_FILE="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/001_SOLVOTORCalvaVexEnvironmentManag/src/DBToolkit/schema.sql"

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

stop_services() {
    if [ -n "${PG_DIR:-}" ] && [ -d "$PG_DIR/data" ]; then
        as_postgres "$PG_BIN/pg_ctl" -D "$PG_DIR/data" -m fast -w stop >/dev/null || true
        rm -rf "$PG_DIR"
    fi
}
