#!/bin/bash
# Starts MariaDB and the SQL Server stand-in (StandInServer sql 1433, built beforehand; log in
# /tmp/standin-sql.log, process id in /tmp/standin-sql.pid), each unless it already runs, and makes
# the product database VideoOS_Central as the install wizard's createdb.sql would, so that the
# server finds it with nothing saved.
# Run as root. Trusted logins need: export NTLM_USER_FILE=<repo>/stubs/StandInServer/trusted-login.txt
set -e
cd "$(dirname "$0")/.."
up() { for i in $(seq 60); do "$@" && return 0; sleep 0.5; done; return 1; }
if ! mariadb-admin ping >/dev/null 2>&1; then
	service mariadb start >/dev/null 2>&1 || (mysqld_safe >/dev/null 2>&1 &)
	up mariadb-admin ping >/dev/null 2>&1
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS VideoOS_Central"
port_open() { (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; }
if ! port_open; then
	(cd stubs/StandInServer/bin/Debug/net48 || exit 1; nohup mono StandInServer.exe sql 1433 >/tmp/standin-sql.log 2>&1 & echo $! >/tmp/standin-sql.pid)
	up port_open
fi
