#!/usr/bin/env bash
# Installs (from Debian's packages, where missing) and starts PostgreSQL 15, Redis and RabbitMQ on
# this machine, and creates the test database with the uuid-ossp extension. Safe to run again.
set -euo pipefail
DB_NAME="${POSTGRES_DB:-dalrimex_bus}"
DB_PASSWORD="${POSTGRES_PASSWORD:-postgres}"

need=()
[ -x /usr/lib/postgresql/15/bin/postgres ] || need+=(postgresql-15)
[ -f /usr/share/postgresql/15/extension/uuid-ossp.control ] || need+=(postgresql-contrib)
command -v redis-server >/dev/null || need+=(redis-server)
command -v rabbitmq-server >/dev/null || need+=(rabbitmq-server)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq "${need[@]}" >/dev/null
fi

wait_for() { for _ in $(seq 1 90); do if "$@" >/dev/null 2>&1; then return 0; fi; sleep 1; done; echo "not answering: $*" >&2; return 1; }

pg_lsclusters -h | grep -q '^15 main' || pg_createcluster 15 main >/dev/null
pg_lsclusters -h | grep -q '^15 main .* online' || pg_ctlcluster 15 main start
wait_for pg_isready -h localhost -p 5432
runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD '$DB_PASSWORD'"
runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = '$DB_NAME'" | grep -q 1 \
  || runuser -u postgres -- createdb "$DB_NAME"
runuser -u postgres -- psql -q -d "$DB_NAME" -c 'CREATE EXTENSION IF NOT EXISTS "uuid-ossp"'

redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --save '' >/dev/null
wait_for redis-cli ping

if ! rabbitmqctl -q status >/dev/null 2>&1; then
  (cd / && setsid -f rabbitmq-server >/var/log/rabbitmq-server.out 2>&1 </dev/null)
fi
wait_for rabbitmqctl -q await_startup
echo "services ready: PostgreSQL (database $DB_NAME), Redis, RabbitMQ"
