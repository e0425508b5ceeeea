#!/usr/bin/env bash
# Starts PostgreSQL (installing it when missing), (re)creates database card from db/GiftCard.sql,
# then builds and starts the SQL Server stand-in (stubs/SqlServer) unless its port already listens.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${SQLSERVER_PORT:-14330}

if ! command -v pg_ctlcluster >/dev/null || [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
	apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
if [ -z "$(pg_lsclusters -h)" ]; then
	pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n 1)" main
fi
read -r version cluster _ status _ < <(pg_lsclusters -h | head -n 1)
[ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
until pg_isready -q -h 127.0.0.1; do sleep 0.5; done

export PGOPTIONS='-c client_min_messages=warning'
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
do $$ begin
	if not exists (select from pg_roles where rolname = 'card') then create role card login password 'card'; end if;
end $$;
alter role card set search_path = dbo, public;
drop database if exists card with (force);
create database card owner card;
SQL
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -d card -c 'create schema dbo authorization card'
[ ! -f db/GiftCard.sql ] || PGPASSWORD=card psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U card -d card -f db/GiftCard.sql

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! listening; then
	dotnet build -nologo -v q stubs/SqlServer -o stubs/SqlServer/bin/standin >/dev/null
	nohup dotnet stubs/SqlServer/bin/standin/SqlServer.dll "$port" >/tmp/sqlserver-standin.log 2>&1 </dev/null &
	for _ in $(seq 100); do listening && break; sleep 0.2; done
	listening || { cat /tmp/sqlserver-standin.log; exit 1; }
fi
echo "PostgreSQL and the SQL Server stand-in listen: Data Source=127.0.0.1,$port;Initial Catalog=card;User ID=card;Password=card"
