#!/usr/bin/env bash
# Stand-in for the company database server (SAP HANA): starts Debian's PostgreSQL cluster, sets the
# postgres account's password, makes database sapb1 and loads seed.sql into it (the company list
# SBO_COMMON and the demo companies SBODEMOVN and SBODEMOUS; every run drops and remakes them).
# The Sap.Data.Hana stand-in reaches it with
#   Server=127.0.0.1:5432;UserName=postgres;Password=postgres;CurrentSchema=SBODEMOVN
# and DatabaseName=sapb1 or, when the connection string has none, HANA_STANDIN_DATABASE=sapb1.
# Run as root (CI) or as the postgres user. Settings: STANDIN_DB, STANDIN_PASSWORD.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
database="${STANDIN_DB:-sapb1}"
password="${STANDIN_PASSWORD:-postgres}"

# Runs a command as the postgres account.
as_postgres() {
    if [ "$(id -un)" = postgres ]; then
        "$@"
    elif [ "$(id -u)" = 0 ]; then
        if command -v runuser >/dev/null 2>&1; then
            runuser -u postgres -- "$@"
        else
            su -s /bin/sh postgres -c 'exec "$0" "$@"' "$@"
        fi
    else
        sudo -n -u postgres -- "$@"
    fi
}

command -v pg_lsclusters >/dev/null 2>&1 || { echo "start.sh: PostgreSQL (Debian package postgresql) is not installed" >&2; exit 1; }

# The first cluster, or a new "main" cluster of the newest installed version.
read -r version cluster port status _ < <(pg_lsclusters -h | head -n 1) || true
if [ -z "${version:-}" ]; then
    version="$(ls /usr/lib/postgresql | sort -V | tail -n 1)"
    cluster=main
    if [ "$(id -u)" = 0 ]; then pg_createcluster "$version" "$cluster" >/dev/null; else as_postgres pg_createcluster "$version" "$cluster" >/dev/null; fi
    read -r version cluster port status _ < <(pg_lsclusters -h | head -n 1)
fi

if [ "$status" != online ]; then
    if [ "$(id -u)" = 0 ]; then pg_ctlcluster "$version" "$cluster" start; else as_postgres pg_ctlcluster "$version" "$cluster" start; fi
fi
for _ in $(seq 1 30); do
    pg_isready -q -h 127.0.0.1 -p "$port" && break
    sleep 1
done
pg_isready -q -h 127.0.0.1 -p "$port" || { echo "start.sh: PostgreSQL $version/$cluster does not answer on 127.0.0.1:$port" >&2; exit 1; }

psql_local() { as_postgres psql -X -q -v ON_ERROR_STOP=1 -p "$port" "$@"; }

psql_local -d postgres -v pw="$password" <<'SQL'
ALTER USER postgres PASSWORD :'pw';
SQL
if [ "$(psql_local -d postgres -tA -c "SELECT 1 FROM pg_database WHERE datname = '$database'")" != 1 ]; then
    psql_local -d postgres -c "CREATE DATABASE \"$database\""
fi
psql_local -d "$database" < "$here/seed.sql"

companies="$(psql_local -d "$database" -tA -c 'SELECT string_agg("dbName", '"', '"' ORDER BY "dbName") FROM "SBO_COMMON"."SRGC"')"
echo "company database stand-in ready: PostgreSQL $version on 127.0.0.1:$port, database $database, user postgres/$password, companies $companies (HANA_STANDIN_DATABASE=$database)"
