#!/usr/bin/env bash
# Builds everything and runs every test: ./build.sh
# (the solution with dotnet, the native stand-ins of stubs/ with gcc, the Core tests with
# dotnet test, the Windows Forms program's tests with xunit's console runner under Mono,
# both inside the stand-in environment of stubs/env.sh).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VelneLix.slnx
bash stubs/native/build.sh
. stubs/env.sh
# The licence and DNS stand-ins that env.sh started are stopped when the tests end.
trap 'kill $(cat "$VELNELIX_STATE"/*.pid) 2>/dev/null || true' EXIT
dotnet test tests/VelneLix.Core.Tests --no-build
pkgs=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a -f "$VELNELIX_STATE/Xauthority" mono "$pkgs/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/VelneLix.Tests/bin/Debug/net48/VelneLix.Tests.dll
