#!/usr/bin/env bash
# Starts the SQL Server stand-in: MariaDB on 127.0.0.1:3306 with its own data directory, then
# creates the archive database and its user and loads src/ArchiveDatabase/Sql/*.sql in order.
# Running it again leaves the server and the data as they are and reloads the procedures.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
data=${ARCHIVE_DB_DIR:-/tmp/archive-mariadb}
sock=$data/mysqld.sock

if ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1; then
    if [ ! -d "$data/mysql" ]; then
        mkdir -p "$data"
        mariadb-install-db --user=root --datadir="$data" --auth-root-authentication-method=socket >/dev/null
    fi
    mariadbd --user=root --datadir="$data" --socket="$sock" --pid-file="$data/mysqld.pid" \
        --bind-address=127.0.0.1 --port=3306 --max-allowed-packet=256M --log-error="$data/error.log" &
    for _ in $(seq 60); do
        mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
fi

{
    echo "CREATE DATABASE IF NOT EXISTS archive CHARACTER SET utf8mb4 COLLATE utf8mb4_uca1400_as_ci;"
    echo "CREATE USER IF NOT EXISTS 'archive'@'127.0.0.1' IDENTIFIED BY 'archive';"
    echo "GRANT ALL ON archive.* TO 'archive'@'127.0.0.1'; GRANT PROCESS ON *.* TO 'archive'@'127.0.0.1';"
    echo "USE archive;"
    cat "$root"/src/ArchiveDatabase/Sql/*.sql
} | mariadb --socket="$sock" -uroot
