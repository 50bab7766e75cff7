#!/usr/bin/env bash
# (Re)creates the test role and databases and loads into them the schema shipped with the code.
set -euo pipefail
cd "$(dirname "$0")/.."
psql_pg() { su postgres -c "psql -q -v ON_ERROR_STOP=1 $*"; }
psql_pg "-c \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname='backend') THEN CREATE ROLE backend LOGIN SUPERUSER PASSWORD 'backend'; END IF; END\\\$\\\$\""
for db in backend_test backend_test2; do
  psql_pg "-c 'DROP DATABASE IF EXISTS $db'"
  psql_pg "-c 'CREATE DATABASE $db OWNER backend'"
  for f in $(ls 004_MilleBridge/sql/*.sql 2>/dev/null | sort); do
    PGPASSWORD=backend psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U backend -d "$db" -f "$f" >/dev/null
  done
done
# the separate load-test database (SyncTuningDao): only the schema of 004_MilleBridge/sql/tuning/
psql_pg "-c 'DROP DATABASE IF EXISTS backend_tuning'"
psql_pg "-c 'CREATE DATABASE backend_tuning OWNER backend'"
for f in $(ls 004_MilleBridge/sql/tuning/*.sql | sort); do
  PGPASSWORD=backend psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U backend -d backend_tuning -f "$f" >/dev/null
done
