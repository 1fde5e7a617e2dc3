#!/usr/bin/env bash
# Starts the Debian PostgreSQL cluster when it is down, creates the role and the database that
# DBConnString names (ReleaseDbController logs in as DB_USER), and applies schema.sql.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

pg_lsclusters -h 15 main | grep -q online || pg_ctlcluster 15 main start

admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; }
[ "$(admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'DB_USER'")" = 1 ] ||
    admin -c "CREATE ROLE \"DB_USER\" LOGIN PASSWORD 'DB_PASSWORD'"
[ "$(admin -c "SELECT 1 FROM pg_database WHERE datname = 'backend'")" = 1 ] ||
    admin -c "CREATE DATABASE backend OWNER \"DB_USER\""

PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=DB_PASSWORD psql -h localhost -U DB_USER -d backend -v ON_ERROR_STOP=1 -q -f "$here/schema.sql"
