#!/usr/bin/env bash
# Installs what the server needs (Debian), starts PostgreSQL and creates the pos role, database and tables where they are missing.
set -euo pipefail
cd "$(dirname "$0")"
need=""
for p in mono-complete unixodbc odbc-postgresql postgresql; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
service postgresql start
sql() { su postgres -c "psql -tAc \"$1\""; }
[ "$(sql "select 1 from pg_roles where rolname = 'pos'")" = 1 ] || sql "create role pos login password 'pos'"
[ "$(sql "select 1 from pg_database where datname = 'pos'")" = 1 ] || sql "create database pos owner pos"
PGPASSWORD=pos psql -q -h localhost -U pos -d pos -f src/pos_serv/db/pos.sql
