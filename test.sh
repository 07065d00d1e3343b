#!/bin/bash
# Builds the program and its tests and runs the tests under Xvfb (xunit's console runner on mono).
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/tests" -v q --nologo
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export MONO_IOMAP=all
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    "$root/tests/bin/Debug/net48/ZAPERTOBHOD.Tests.dll"
