#!/bin/bash
# Starts the SQL Server stand-in: Debian's PostgreSQL, the database "Example" created afresh from
# example/ExampleDatabase.sql plus catalog.sql, then the stand-in (built here) on 127.0.0.1 at the
# port of appsettings.json. Running it again starts everything afresh.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
port=$(sed -n 's/.*"Port": *\([0-9]*\).*/\1/p' "$here/appsettings.json")

command -v pg_ctlcluster >/dev/null || { apt-get update -qq && apt-get install -y -qq postgresql >/dev/null; }
read -r version cluster < <(pg_lsclusters -h | head -1 | awk '{print $1, $2}')
pg_ctlcluster "$version" "$cluster" status >/dev/null 2>&1 || pg_ctlcluster "$version" "$cluster" start

# a stand-in started earlier, from this or another checkout, holds the port
pkill -f 'stand-in/SqlServer.dll' 2>/dev/null && sleep 1 || true

runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS "Example" WITH (FORCE);
DO $$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'example') THEN CREATE ROLE example LOGIN PASSWORD 'example'; END IF; END $$;
CREATE DATABASE "Example" OWNER example;
SQL
PGPASSWORD=example psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U example -d Example \
  -f "$root/example/ExampleDatabase.sql" -f "$here/catalog.sql"

dotnet build "$here/SqlServer.csproj" -nologo -v q -o "$here/bin/stand-in" >/dev/null
nohup dotnet "$here/bin/stand-in/SqlServer.dll" > "$here/bin/stand-in.log" 2>&1 &
for i in $(seq 100); do
  if (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then exit 0; fi
  sleep 0.2
done
echo "SQL Server stand-in did not start; see $here/bin/stand-in.log" >&2
exit 1
