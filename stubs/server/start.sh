#!/usr/bin/env bash
# Stand-in for the database server: starts a PostgreSQL cluster of its own on localhost:50000
# (STANDIN_PORT), with the user db2inst1 (password db2inst1) and the database "sample", which
# setup.sql gives the server type DB2/LINUXX8664. Its data lives in STANDIN_PGDATA. Run as root
# or as the postgres user; a second run only starts the server if it is down.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
data=${STANDIN_PGDATA:-/tmp/standin-pg}
port=${STANDIN_PORT:-50000}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ ! -s "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  [ "$(id -u)" = 0 ] && chown postgres "$data"
  pw=$(mktemp); echo db2inst1 > "$pw"; chmod 644 "$pw"
  as_pg "$bin/initdb" -D "$data" -U db2inst1 --pwfile="$pw" --auth=scram-sha-256 >/dev/null
  rm -f "$pw"
fi
as_pg "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w status >/dev/null 2>&1 ||
  as_pg "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
    -o "-p $port -k $data -c listen_addresses=localhost" start >/dev/null

export PGPASSWORD=db2inst1
psql=(psql -X -q -v ON_ERROR_STOP=1 -h localhost -p "$port" -U db2inst1)
if [ -z "$("${psql[@]}" -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'sample'")" ]; then
  "${psql[@]}" -d postgres -c 'CREATE DATABASE sample'
  "${psql[@]}" -d sample -v servertype=DB2/LINUXX8664 -f "$here/setup.sql"
fi
echo "stand-in server up on localhost:$port"
