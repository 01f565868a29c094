#!/usr/bin/env bash
# Runs its arguments against a throwaway PostgreSQL 15 + PostGIS server on 127.0.0.1,
# installing Debian's postgresql-15-postgis-3 first when PostGIS is missing.
set -euo pipefail
bin=/usr/lib/postgresql/15/bin
if [ ! -f /usr/share/postgresql/15/extension/postgis.control ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15-postgis-3
fi

tmp=$(mktemp -d)
mkdir "$tmp/xdg"
chown postgres "$tmp"
export PGHOST=127.0.0.1 PGPORT=${PGPORT:-55432} PGUSER=postgres
export PGPASSWORD=$(head -c 12 /dev/urandom | od -An -tx1 | tr -d ' \n')
# Settings and LogFile write under LocalApplicationData, which .NET takes from XDG_DATA_HOME.
export XDG_DATA_HOME="$tmp/xdg"

echo "$PGPASSWORD" > "$tmp/pw"
chown postgres "$tmp/pw"
runuser -u postgres -- "$bin/initdb" -D "$tmp/data" -U postgres --auth=scram-sha-256 --pwfile="$tmp/pw" >/dev/null
rm "$tmp/pw"
trap 'runuser -u postgres -- "$bin/pg_ctl" -D "$tmp/data" -m fast stop >/dev/null; rm -rf "$tmp"' EXIT
runuser -u postgres -- "$bin/pg_ctl" -D "$tmp/data" -l "$tmp/server.log" -w \
    -o "-h 127.0.0.1 -p $PGPORT -k $tmp" start >/dev/null

"$@"
