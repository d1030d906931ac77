#!/usr/bin/env bash
# Prepares MariaDB on this machine for the GM service: installs it from Debian's packages where
# it is missing, starts it, makes the user gm (password gm) and the databases named on the
# command line (default: gm game1), and loads the schema: gm.sql into the first, game.sql into
# the others. With RESET=1 the databases are dropped first. Run as root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ $# -gt 0 ] || set -- gm game1

if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  nohup mariadbd-safe >/dev/null 2>&1 &
  for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi

schema=gm.sql
for db in "$@"; do
  [ "${RESET:-0}" = 1 ] && mariadb -e "DROP DATABASE IF EXISTS \`$db\`;"
  mariadb -e "CREATE DATABASE IF NOT EXISTS \`$db\` CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS 'gm'@'localhost' IDENTIFIED BY 'gm';
    CREATE USER IF NOT EXISTS 'gm'@'127.0.0.1' IDENTIFIED BY 'gm';
    GRANT ALL ON \`$db\`.* TO 'gm'@'localhost';
    GRANT ALL ON \`$db\`.* TO 'gm'@'127.0.0.1';"
  mariadb "$db" < "$here/$schema"
  schema=game.sql
done
echo "MariaDB ready: $*"
