#!/bin/bash
# Starts what the server needs (MariaDB and the SQL stand-in, scripts/start-standins.sh) and then the
# server (001) with the given arguments, after a build, as root:
#   scripts/start-server.sh -x /ROOTPATH=/tmp/central   window with Start/Stop (under xvfb-run when there is no display)
#   scripts/start-server.sh                             as a service in this process; SIGTERM or Ctrl-C stops it
set -e
cd "$(dirname "$0")/.."
scripts/start-standins.sh
export MONO_IOMAP=all NTLM_USER_FILE=$PWD/stubs/StandInServer/trusted-login.txt
exe=$PWD/VideoOS.Central.Server/bin/Debug/net48/VideoOS.Central.Server.exe
case " ${*,,} " in
	*" -x "*|*" -window "*) [ -z "$DISPLAY" ] && exec xvfb-run -a mono "$exe" "$@" ;;
esac
exec mono "$exe" "$@"
