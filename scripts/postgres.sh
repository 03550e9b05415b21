#!/usr/bin/env bash
# Installs Debian's PostgreSQL where it is missing, starts the cluster and lets user postgres
# in over TCP on 127.0.0.1 with the password postgres.
set -e
if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15
fi
[ -n "$(pg_lsclusters -h 15 main 2>/dev/null)" ] || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'"
