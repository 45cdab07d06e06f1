#!/bin/sh
# Builds CopieX and starts it under Mono; the arguments go to CopieX.exe (e.g. /segundoplano).
set -e
cd "$(dirname "$0")"
dotnet build src/CopieX.csproj -nologo -v q
MONO_IOMAP=all exec mono src/bin/Debug/net48/CopieX.exe "$@"
