#!/usr/bin/env bash
# Builds every project (the test project references them all), then starts the SQL Server stand-in with the
# schema loaded and the service, with the sample procedure where AppPath points. Enter or Ctrl+C stops both.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
out="$root/src/AdapterService/bin/Debug/net48"
dotnet build "$root/tests/TalmeRo.eAdaptorOutboundService.Tests"
mkdir -p "$out/procedures"
cp "$root/stubs/SampleProcedure/bin/Debug/net48/SampleProcedure.dll" "$out/procedures/"
cd "$out"
dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" 14330 eHub.sqlite "$root/db/schema.sql" &
trap 'kill $!' EXIT
mono AdapterService.exe
