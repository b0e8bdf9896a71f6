#!/usr/bin/env bash
# Runs the example on the shipped sample export and target list; prints the target result table.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build examples/Example.csproj -c Release -nologo -v q >&2
mono examples/bin/Release/net48/Example.exe "${1:-examples/data/sample01.txt}" "${2:-examples/data/targets.txt}" "${3:-${TMPDIR:-/tmp}/sample01.traces}"
