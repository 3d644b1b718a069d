#!/usr/bin/env bash
# Installs (if missing), starts and prepares the MariaDB that stands in for SQL Server:
# 127.0.0.1 only, in MSSQL mode so that the [bracket] names of the T-SQL are read as written.
set -e
command -v mariadbd >/dev/null || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server; }
if ! mariadb-admin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql >/dev/null
  (setsid mariadbd --user=mysql --bind-address=127.0.0.1 --sql-mode=MSSQL >/tmp/mariadb.log 2>&1 &)
  for i in $(seq 60); do mariadb-admin ping --silent 2>/dev/null && break; sleep 1; done
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS `PELDEBEX.ServerCluster`;
CREATE DATABASE IF NOT EXISTS `PELDEBEX.ServerCluster@CFG`;
CREATE USER IF NOT EXISTS 'peldebex'@'127.0.0.1' IDENTIFIED BY 'peldebex';
GRANT ALL ON *.* TO 'peldebex'@'127.0.0.1';
SQL
echo "MariaDB ready on 127.0.0.1:3306"
