#!/bin/sh
# Builds CopieX and starts it under Mono; the arguments go to CopieX.exe (e.g. /segundoplano).
set -e
cd "$(dirname "$0")"
dotnet build src/CopieX.csproj -nologo -v q
ventana="${XDG_DATA_HOME:-$HOME/.local/share}/Google/Chrome/Application"
mkdir -p "$ventana" && cp stubs/chrome.exe "$ventana/chrome.exe"
MONO_IOMAP=all exec mono src/bin/Debug/net48/CopieX.exe "$@"
