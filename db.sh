#!/bin/bash
# Installs MariaDB when missing, starts it, creates database and user belnolor, loads the tables.
set -e
cd "$(dirname "$0")"
export PATH="$PATH:/usr/sbin"
if ! command -v mariadbd >/dev/null && ! command -v mysqld >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mysqladmin ping >/dev/null 2>&1; then
    if ! service mariadb start; then
        mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
        mysqld_safe >/dev/null 2>&1 &
    fi
    for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS belnolor DEFAULT CHARACTER SET utf8mb4"
for h in localhost 127.0.0.1 %; do
    mysql -e "CREATE USER IF NOT EXISTS 'belnolor'@'$h' IDENTIFIED BY 'belnolor'; GRANT ALL ON belnolor.* TO 'belnolor'@'$h'"
done
mysql belnolor < data/schema.sql
mysql belnolor < stubs/datastorage.sql
