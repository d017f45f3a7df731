#!/usr/bin/env bash
# Starts PostgreSQL 15 in a temporary folder with the schema, runs the tests, stops PostgreSQL.
set -u
cd "$(dirname "$0")"
dpkg -s postgresql-15 >/dev/null 2>&1 || { apt-get update -q && apt-get install -y -q postgresql-15; } || exit 1
pg=$(dirname "$(dpkg -L postgresql-15 | grep '/bin/initdb$')")
data=$(mktemp -d)
chown postgres "$data"
as_postgres() { runuser -u postgres -- "$@"; }
trap 'as_postgres "$pg/pg_ctl" -D "$data/db" stop -m fast >/dev/null; rm -rf "$data"' EXIT
as_postgres "$pg/initdb" -A trust -U postgres -D "$data/db" >/dev/null || exit 1
as_postgres "$pg/pg_ctl" -D "$data/db" -l "$data/log" -w -o "-h 127.0.0.1 -p 5432 -k $data" start >/dev/null || { cat "$data/log"; exit 1; }
as_postgres "$pg/createdb" -h 127.0.0.1 -p 5432 -U postgres sinapsis || exit 1
as_postgres "$pg/psql" -q -h 127.0.0.1 -U postgres -d sinapsis -v ON_ERROR_STOP=1 -f - < src/Indigo.Sinapsis.DAO/Audit/Schema.sql || exit 1
dotnet test
