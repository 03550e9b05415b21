#!/usr/bin/env bash
# Installs Debian's PostgreSQL where it is missing, starts the cluster and lets user postgres
# in over TCP on 127.0.0.1 with the password postgres. Makes the database bkpuloadgdrive from
# src/schema.sql when it is missing.
set -e
if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15
fi
[ -n "$(pg_lsclusters -h 15 main 2>/dev/null)" ] || pg_createcluster 15 main
if ! runuser -u postgres -- pg_isready -q; then
    # a server killed without a shutdown leaves its pid and socket lock files behind
    rm -f /var/lib/postgresql/15/main/postmaster.pid /var/run/postgresql/.s.PGSQL.5432*
    pg_ctlcluster 15 main start
fi
runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'"
if [ -z "$(runuser -u postgres -- psql -Atc "SELECT 1 FROM pg_database WHERE datname = 'bkpuloadgdrive'")" ]; then
    runuser -u postgres -- createdb bkpuloadgdrive
    runuser -u postgres -- psql -q -d bkpuloadgdrive < "$(dirname "$0")/../src/schema.sql"
fi
