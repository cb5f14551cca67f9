#!/usr/bin/env bash
# Installs from Debian what is missing, builds everything, starts the stand-ins
# (stubs/dms, stubs/odbc, an aiosmtpd SMTP server), then runs the tests
# (bash run.sh test) or the example with the arguments given (bash run.sh example ...).
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-devel gcc unixodbc unixodbc-dev libsqliteodbc python3-aiosmtpd; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
dotnet build ManagedCSharp.sln -nologo -v q
bash stubs/odbc/build.sh
export ODBCSYSINI=$PWD/stubs/odbc/build
mkdir -p run
mono stubs/dms/bin/Debug/net48/DmsStub.exe 18080 dms-client-secret stubs/dms/workorders.txt run/transactions.jsonl >run/dms.log 2>&1 &
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:18025 >run/smtp.log 2>&1 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
for port in 18080 18025; do
    for i in $(seq 50); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
case "${1:-}" in
    test) dotnet test ManagedCSharp.sln --no-build ;;
    example) shift; mono example/bin/Debug/net48/Example.exe "$@" ;;
    *) echo "usage: bash run.sh test | bash run.sh example check|forward ..."; exit 1 ;;
esac
