#!/usr/bin/env bash
# Inicia o MariaDB local (se parado), cria o banco e o usuário do framework e carrega o esquema.
set -euo pipefail
cd "$(dirname "$0")"
if ! mariadb-admin ping >/dev/null 2>&1; then
  (service mariadb start || service mysql start || (mysqld_safe >/dev/null 2>&1 &)) >/dev/null 2>&1 || true
  for i in $(seq 1 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb <<SQL
CREATE DATABASE IF NOT EXISTS zallavel_etl CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'zallavel'@'localhost' IDENTIFIED BY 'zallavel';
CREATE USER IF NOT EXISTS 'zallavel'@'127.0.0.1' IDENTIFIED BY 'zallavel';
GRANT ALL PRIVILEGES ON zallavel_etl.* TO 'zallavel'@'localhost';
GRANT ALL PRIVILEGES ON zallavel_etl.* TO 'zallavel'@'127.0.0.1';
SQL
mariadb zallavel_etl < zallavel_etl.sql
mariadb zallavel_etl < exemplo_extracao.sql
