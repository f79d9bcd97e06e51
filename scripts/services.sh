#!/usr/bin/env bash
# Installs (from Debian's packages, where missing) and starts PostgreSQL 15, Redis and RabbitMQ on
# this machine with the settings' localhost defaults, and creates the database dalrimex_bus with the
# uuid-ossp extension. Safe to run again.
set -euo pipefail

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
psql_admin() { runuser -u postgres -- env PGOPTIONS='--client-min-messages=warning' psql -q -v ON_ERROR_STOP=1 "$@"; }

pg_lsclusters -h | grep -q '^15 main' || pg_createcluster 15 main >/dev/null
pg_lsclusters -h | grep -q '^15 main .* online' || pg_ctlcluster 15 main start
wait_for pg_isready -h localhost -p 5432
psql_admin -c "ALTER USER postgres PASSWORD 'postgres'"
psql_admin -tAc "SELECT 1 FROM pg_database WHERE datname = 'dalrimex_bus'" | grep -q 1 \
  || runuser -u postgres -- createdb dalrimex_bus
psql_admin -d dalrimex_bus -c 'CREATE EXTENSION IF NOT EXISTS "uuid-ossp"'

redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --save '' >/dev/null
wait_for redis-cli ping

if ! rabbitmqctl -q status >/dev/null 2>&1; then
  (cd / && setsid -f rabbitmq-server >/var/log/rabbitmq-server.out 2>&1 </dev/null)
fi
wait_for rabbitmqctl -q await_startup
echo "services ready: PostgreSQL (database dalrimex_bus), Redis, RabbitMQ"
