#!/usr/bin/env bash
# Builds the library, the example and the tests, then runs the tests under Mono with a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Traces.Tests.csproj -c Release -nologo -v q
dotnet build examples/Example.csproj -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
# Mono now and then fails to open a display that xvfb-run has just started; such a run is repeated once.
log=$(mktemp)
trap 'rm -f "$log"' EXIT
for attempt in 1 2; do
    if xvfb-run -a -n $((100 + RANDOM % 800)) mono "$runner" tests/bin/Release/net48/Traces.Tests.dll -parallel none "$@" 2>&1 | tee "$log"; then exit 0; fi
    grep -q "Could not open display" "$log" || exit 1
done
exit 1
