#!/bin/sh
# Builds CopieX and its tests, then runs the tests under Mono inside a virtual X display.
set -e
cd "$(dirname "$0")"
dotnet build tests/CopieX.Tests/CopieX.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/CopieX.Tests/bin/Debug/net48/CopieX.Tests.dll -noappdomain -parallel none
