#!/usr/bin/env bash
# Starts the stand-in for the Snowflake service: a fresh PostgreSQL 15 cluster (Debian's) on
# 127.0.0.1:55432 with the sample data, and stubs/Warehouse on https://localhost:443 with a
# certificate for localhost made here. The connector trusts it with
# SSL_CERT_FILE=/tmp/snowflake-warehouse/bundle.pem (the system roots plus that certificate).
# Running it again starts clean.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/snowflake-warehouse
pg=/usr/lib/postgresql/15/bin
port=55432

missing=""
[ -x "$pg/initdb" ] || missing="postgresql-15"
command -v openssl > /dev/null || missing="$missing openssl"
if [ -n "$missing" ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing > /dev/null
fi

# Stop what an earlier run started.
if [ -f "$run/warehouse.pid" ]; then kill "$(cat "$run/warehouse.pid")" 2> /dev/null || true; fi
if [ -d "$run/pg" ]; then runuser -u postgres -- "$pg/pg_ctl" -D "$run/pg" -m immediate stop > /dev/null 2>&1 || true; fi
rm -rf "$run"
mkdir -p "$run"
chown postgres "$run"

runuser -u postgres -- "$pg/initdb" -D "$run/pg" -U postgres --auth-local=peer --auth-host=scram-sha-256 > /dev/null
runuser -u postgres -- "$pg/pg_ctl" -D "$run/pg" -l "$run/postgres.log" -w start \
	-o "-p $port -k $run -c listen_addresses=127.0.0.1" > /dev/null
runuser -u postgres -- psql -q -h "$run" -p "$port" -d postgres -v ON_ERROR_STOP=1 < "$here/Warehouse/sample.sql"

openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
	-keyout "$run/key.pem" -out "$run/cert.pem" 2> /dev/null
cat /etc/ssl/certs/ca-certificates.crt "$run/cert.pem" > "$run/bundle.pem"

dotnet build "$here/Warehouse/Warehouse.csproj" -c Release -o "$run/bin" -nologo -v q > "$run/build.log" || { cat "$run/build.log"; exit 1; }
setsid nohup dotnet "$run/bin/Warehouse.dll" "$run/cert.pem" "$run/key.pem" "$port" > "$run/warehouse.log" 2>&1 < /dev/null &
echo $! > "$run/warehouse.pid"
for _ in $(seq 60); do
	if (exec 3<> /dev/tcp/127.0.0.1/443) 2> /dev/null; then
		echo "Snowflake stand-in answers on https://localhost:443 (PostgreSQL on 127.0.0.1:$port)"
		exit 0
	fi
	sleep 1
done
cat "$run/warehouse.log"
exit 1
