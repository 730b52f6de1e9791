#!/usr/bin/env bash
# Installs what is missing, builds everything, starts the SQL Server stand-in on this machine,
# then runs every test ("test", the default) or the example ("example"), and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
what=${1:-test}

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth
fi

dotnet build ZENVIVIK.sln -c Release -v quiet -nologo

export MONO_IOMAP=all
export SRS_SQL_PORT=${SRS_SQL_PORT:-14339}
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll --port "$SRS_SQL_PORT" --data "$data" &
server=$!
trap 'kill $server 2>/dev/null || true; wait $server 2>/dev/null || true; rm -rf "$data"' EXIT
for _ in $(seq 1 100); do
    (echo > "/dev/tcp/127.0.0.1/$SRS_SQL_PORT") 2>/dev/null && break
    sleep 0.2
done

case "$what" in
    test)
        xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
            tests/ZENVIVIK.Tests/bin/Release/net48/ZENVIVIK.Tests.dll ;;
    example)
        xvfb-run -a mono example/bin/Release/net48/Example.exe ;;
    *)
        echo "usage: run.sh [test|example]" >&2; exit 2 ;;
esac
