#!/usr/bin/env bash
# Starts the example: builds the tasks, installs the installer tool's stand-in (stubs/) into a temp
# root and builds Sample.aip with the AdvInst task inside `dotnet msbuild`.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/AdvInstExtUtils.csproj -nologo -v q -clp:NoSummary
root="$(mktemp -d)"
bash stubs/install.sh "$root"
dotnet msbuild -nologo -nodeReuse:false examples/Sample.proj -p:AdvinstRoot="$root"
