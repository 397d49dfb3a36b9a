#!/usr/bin/env bash
# Builds, starts the catalog stand-in (stubs/) on 127.0.0.1:52700, then the agent pointed at it.
# Extra arguments go to the agent, e.g. ./start.sh --demo
set -e
cd "$(dirname "$0")"
dotnet build IxdaLio.sln -v q -nologo
mono stubs/CatalogStub/bin/Debug/net48/CatalogStub.exe 52700 dev-key &
trap "kill $!" EXIT
sleep 1
x=; [ -n "$DISPLAY" ] || x="xvfb-run -a"
$x mono src/bin/Debug/net48/IxdaLio.exe "--catalog=http://127.0.0.1:52700/api/api.php?action=agent-catalog" --key=dev-key "$@"
