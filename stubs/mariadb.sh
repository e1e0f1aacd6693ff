#!/usr/bin/env bash
# Installs and starts the MariaDB server that stands in for SQL Server here, gives it the user sa
# with the password that Program.cs uses, and loads src/schema.sql where the databases are missing.
# Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

mariadb-admin ping >/dev/null 2>&1 || service mariadb start
for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done

for Host in localhost 127.0.0.1 ::1; do
  mariadb -e "CREATE USER IF NOT EXISTS 'sa'@'$Host' IDENTIFIED BY 'DATABASE_PASSWORD';
    GRANT ALL ON ALROTOR_Character.* TO 'sa'@'$Host';
    GRANT ALL ON ALROTOR_GameLog.* TO 'sa'@'$Host';"
done

[ -n "$(mariadb -N -e "SHOW DATABASES LIKE 'ALROTOR_GameLog'")" ] || mariadb < src/schema.sql
