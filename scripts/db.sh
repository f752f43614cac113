#!/usr/bin/env bash
# Starts PostgreSQL and, on 127.0.0.1:1433, the SQL Server stand-in (stubs/SqlServer) when they are
# not running. The stand-in makes the database afresh from db/schema.sql each time it starts.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
as_postgres() { if [ "$(id -u)" -eq 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }

version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || as_postgres pg_createcluster "$version" main
pg_lsclusters -h | grep -q "^$version main .* online" || pg_ctlcluster "$version" main start
user=$(id -un)
as_postgres psql -tAc "select 1 from pg_roles where rolname = '$user'" | grep -q 1 || as_postgres createuser -s "$user"

listening() { (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; }
if ! listening; then
  dotnet build "$root/stubs/SqlServer" -nologo -v q -c Release -o "$root/stubs/SqlServer/bin/out"
  nohup dotnet "$root/stubs/SqlServer/bin/out/SqlServer.dll" > "$root/stubs/SqlServer/bin/standin.log" 2>&1 < /dev/null &
  for _ in $(seq 60); do listening && break; sleep 1; done
  listening || { cat "$root/stubs/SqlServer/bin/standin.log"; exit 1; }
fi
