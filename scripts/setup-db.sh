#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when missing, starts it on 127.0.0.1:3306 with its own
# data folder unless a server already answers there, and creates the database (default belvaro),
# the app user belvaro / belvaro and the tables of src/Database/schema.sql. It can run twice.
#   bash scripts/setup-db.sh [DATABASE]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
db=${1:-belvaro}
data=${BELVARO_DB_DIR:-/var/tmp/belvaro-mariadb}
sock=$data/mariadb.sock

answers() { (exec 3<>/dev/tcp/127.0.0.1/3306) 2>/dev/null; }

if ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! answers; then
    if [ ! -d "$data/mysql" ]; then
        mkdir -p "$data"
        mariadb-install-db --datadir="$data" --user=root >"$data.log" 2>&1
    fi
    setsid mariadbd --datadir="$data" --user=root --bind-address=127.0.0.1 --port=3306 \
        --socket="$sock" >"$data.log" 2>&1 < /dev/null &
    for _ in $(seq 60); do answers && break; sleep 0.5; done
    answers || { cat "$data.log"; exit 1; }
fi

client=(mariadb -uroot)
[ -S "$sock" ] && client+=(--socket="$sock")
"${client[@]}" <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS 'belvaro'@'localhost' IDENTIFIED BY 'belvaro';
CREATE USER IF NOT EXISTS 'belvaro'@'127.0.0.1' IDENTIFIED BY 'belvaro';
GRANT ALL ON \`$db\`.* TO 'belvaro'@'localhost';
GRANT ALL ON \`$db\`.* TO 'belvaro'@'127.0.0.1';
USE \`$db\`;
SOURCE $root/src/Database/schema.sql;
SQL
echo "MariaDB ready on 127.0.0.1:3306, database $db, user belvaro / belvaro"
