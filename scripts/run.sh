#!/usr/bin/env bash
# Usage: scripts/run.sh test        install what is missing, start the private PostgreSQL, load db/schema.sql, build, run the tests
#        scripts/run.sh start [1|2] install what is missing, start the private PostgreSQL, build and start the program
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
PGBIN=/usr/lib/postgresql/15/bin
PGDATA_DIR=${PGDATA_DIR:-/tmp/pelrimex-pg}
PGPORT=55432
export MONO_IOMAP=all

install() {
  local missing=""
  for p in mono-complete xvfb xauth fonts-nanum postgresql-15 python3-pyftpdlib python3-websockets; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
  done
  if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
  fi
}

database() { # $1 = fresh: drop and load the schema again
  if [ ! -f "$PGDATA_DIR/PG_VERSION" ]; then
    mkdir -p "$PGDATA_DIR" && chown postgres "$PGDATA_DIR"
    runuser -u postgres -- "$PGBIN/initdb" -D "$PGDATA_DIR" -U postgres -A trust >/dev/null
  fi
  if ! runuser -u postgres -- "$PGBIN/pg_ctl" -D "$PGDATA_DIR" status >/dev/null 2>&1; then
    runuser -u postgres -- "$PGBIN/pg_ctl" -D "$PGDATA_DIR" -o "-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1" -l "$PGDATA_DIR/server.log" -w start
  fi
  local psql="psql -h 127.0.0.1 -p $PGPORT -U postgres -v ON_ERROR_STOP=1 -q"
  if [ "${1:-}" = fresh ]; then $psql -c "drop database if exists pelrimex" postgres; fi
  if [ -z "$($psql -tAc "select 1 from pg_database where datname = 'pelrimex'" postgres)" ]; then
    $psql -c "create database pelrimex" postgres
    $psql -f "$top/db/schema.sql" pelrimex
  fi
}

case "${1:-}" in
  test)
    install
    database fresh
    cd "$top"
    dotnet build tests/PELRIMEX.Tests
    # system type 1 and system type 2 each start the program once, so they run apart
    xvfb-run -a dotnet test tests/PELRIMEX.Tests --no-build --filter "FullyQualifiedName!~.Type2."
    xvfb-run -a dotnet test tests/PELRIMEX.Tests --no-build --filter "FullyQualifiedName~.Type2."
    ;;
  start)
    install
    database
    cd "$top"
    dotnet build PELRIMEX
    bin="$top/PELRIMEX/bin/Debug/net48"
    sed -i "s#<SystemType>.*</SystemType>#<SystemType>${2:-1}</SystemType>#" "$bin/Config.xml"
    if [ "${2:-1}" = 2 ] && ! ss -ltn | grep -q ':8084 '; then
      setsid /usr/bin/python3 "$top/stubs/SpcServer/spc_server.py" 8084 /tmp/pelrimex-spc >/tmp/pelrimex-spc.log 2>&1 &
    fi
    cd "$bin"
    if [ -n "${DISPLAY:-}" ]; then exec mono PELRIMEX.exe; else exec xvfb-run -a mono PELRIMEX.exe; fi
    ;;
  *)
    echo "usage: $0 test | start [1|2]" >&2; exit 2 ;;
esac
