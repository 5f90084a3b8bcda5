#!/usr/bin/env bash
# Stands in for the old RentaVel site's database server: installs MariaDB from Debian's packages
# where it is missing, starts it, creates a local user that may create databases, and loads
# stubs/rentavel-legacy.sql into the database rentavel_legacy. Safe to run again. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
user=${RENTAVEL_DB_USER:-rentavel}
password=${RENTAVEL_DB_PASSWORD:-rentavel}
database=${RENTAVEL_DB_NAME:-rentavel_legacy}

if ! command -v mariadbd >/dev/null && ! command -v mysqld >/dev/null && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe >/dev/null 2>&1 &)
  for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb-admin ping >/dev/null

mariadb <<SQL
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$password';
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$password';
GRANT ALL PRIVILEGES ON *.* TO '$user'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO '$user'@'127.0.0.1';
CREATE DATABASE IF NOT EXISTS \`$database\` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
SQL
mariadb --default-character-set=utf8mb4 "$database" < rentavel-legacy.sql
echo "Legacy database ready: Server=127.0.0.1;User ID=$user;Password=$password;Database=$database"
