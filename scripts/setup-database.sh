#!/usr/bin/env bash
# Prepares PostgreSQL on this machine for the tests and the example: installs it with apt where
# it is missing, starts it, creates the role jalreza and the databases jalreza (reports as text)
# and jalreza_legacy (reports as bytes), and loads src/Sql/ExceptionReporting.sql into both.
# Run it as root; running it again is harmless.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main
pg_lsclusters -h | grep -q "^$version main .* online" || pg_ctlcluster "$version" main start
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done

su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
DO $$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'jalreza') THEN
    CREATE ROLE jalreza LOGIN PASSWORD 'jalreza';
  END IF;
END $$;
SQL

for database in jalreza:text jalreza_legacy:bytea; do
  name=${database%%:*}
  type=${database##*:}
  su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$name'\"" | grep -q 1 || su postgres -c "createdb -O jalreza $name"
  PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=jalreza psql -q -h 127.0.0.1 -U jalreza -d "$name" -v ON_ERROR_STOP=1 -v DataType="$type" -f src/Sql/ExceptionReporting.sql
done
