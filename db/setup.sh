#!/bin/bash
# Starts the local PostgreSQL cluster (Debian's postgresql package), creates the databases the
# settings files name and applies the schema of each. Run as root; safe to run again: an existing
# database stays as it is, unless --fresh is given, which drops both and makes them anew.
set -euo pipefail
cd "$(dirname "$0")"
pg_ctlcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main start 2>/dev/null || true
until su postgres -c "pg_isready -q"; do sleep 1; done
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
for db in "SphereDB:sphere.sql views.sql" "AuditDB:audit.sql"; do
  name=${db%%:*}
  [ "${1:-}" = "--fresh" ] && su postgres -c "dropdb --if-exists --force '$name'"
  if [ "$(su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='$name'\"")" != "1" ]; then
    su postgres -c "createdb '$name'"
    cat ${db#*:} | su postgres -c "psql -q -v ON_ERROR_STOP=1 -d '$name'"
  fi
done
