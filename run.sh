#!/bin/bash
# Starts what midaTra needs - MariaDB with src/schema.sql and the lormeRoNFe stand-in of the web
# service - then runs the tests (./run.sh test) or the service itself for its ten minutes
# (./run.sh start). Logs go to $MIDATRA_RUN (default /tmp/midatra).
set -euo pipefail
cd "$(dirname "$0")"
export MIDATRA_RUN=${MIDATRA_RUN:-/tmp/midatra}
export MONO_EVENTLOG_TYPE=local:$MIDATRA_RUN/eventlog
mkdir -p "$MIDATRA_RUN"

mysqladmin ping --silent 2>/dev/null || service mariadb start
mysql < src/schema.sql

dotnet build midaTra.slnx -nologo -v q

[ -f "$MIDATRA_RUN/lormeRoNFe.pid" ] && kill "$(cat "$MIDATRA_RUN/lormeRoNFe.pid")" 2>/dev/null || true
mono stubs/lormeRoNFe/bin/Debug/net48/lormeRoNFe.exe > "$MIDATRA_RUN/lormeRoNFe.log" 2>&1 &
echo $! > "$MIDATRA_RUN/lormeRoNFe.pid"
trap 'kill "$(cat "$MIDATRA_RUN/lormeRoNFe.pid")" 2>/dev/null || true' EXIT
for i in $(seq 50); do grep -q ouvindo "$MIDATRA_RUN/lormeRoNFe.log" && break; sleep 0.2; done

case "${1:-}" in
  test)
    export MONO_EVENTLOG_TYPE=local:$MIDATRA_RUN/eventlog-tests
    rm -rf "$MIDATRA_RUN/eventlog-tests"
    dotnet test tests/midaTra.Tests --no-build -nologo ;;
  start)
    cd src/bin/Debug/net48
    mkdir -p entrada processado observacoes
    echo "Event log: $MIDATRA_RUN/eventlog/Application, stand-in: $MIDATRA_RUN/lormeRoNFe.log"
    mono midaTra.exe ;;
  *)
    echo "usage: ./run.sh test|start" >&2; exit 2 ;;
esac
