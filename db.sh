#!/usr/bin/env bash
# Starts the local PostgreSQL cluster when it is down, then recreates role and database backend from src/schema.sql.
set -e
cd "$(dirname "$0")"
command -v pg_lsclusters >/dev/null || { apt-get update && apt-get install -y postgresql; }
pg_lsclusters -h | grep -q online || pg_ctlcluster $(pg_lsclusters -h | awk 'NR == 1 { print $1, $2 }') start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -c "DROP DATABASE IF EXISTS backend WITH (FORCE)" \
    -c "DROP ROLE IF EXISTS backend" -c "CREATE ROLE backend LOGIN PASSWORD 'backend'" \
    -c "CREATE DATABASE backend OWNER backend"
PGPASSWORD=backend psql -q -v ON_ERROR_STOP=1 -h localhost -U backend -d backend -f src/schema.sql
