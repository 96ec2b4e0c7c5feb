#!/usr/bin/env bash
# Lays out an install root of the installer tool's stand-in (stubs/), not of the real tool.
# DIR/bin\x86\ (a folder literally named so, as Path.Combine(root, @"bin\x86\", file) names it on
# Linux) gets AdvancedInstaller.com, a launcher that runs the stand-in, and advinst.exe, a copy of
# the stand-in's assembly whose file version reads 24.2.
# Usage: bash stubs/install.sh DIR
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bin="$1/bin\\x86\\"
dotnet build "$here/AdvInstStub.csproj" -c Release -nologo -v q >/dev/null
mkdir -p "$bin"
cp "$here/bin/Release/net10.0/"* "$bin/"
cp "$bin/AdvInstStub.dll" "$bin/advinst.exe"
printf '#!/bin/sh\nexec dotnet "$(dirname "$0")/AdvInstStub.dll" "$@"\n' > "$bin/AdvancedInstaller.com"
chmod +x "$bin/AdvancedInstaller.com"
