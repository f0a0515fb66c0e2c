#!/usr/bin/env bash
# Builds all projects, then runs the tests with xunit's console runner under mono, inside xvfb-run.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/BLE_Sensors_Download.Tests.csproj

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/BLE_Sensors_Download.Tests.dll
