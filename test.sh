#!/usr/bin/env bash
# Builds the library, the example and the tests, then runs the tests under Mono with a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Traces.Tests.csproj -c Release -nologo -v q
dotnet build examples/Example.csproj -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Release/net48/Traces.Tests.dll -parallel none "$@"
