#!/usr/bin/env bash
# Starts the add-in in the Revit stand-in, with the portal stand-in: ./start.sh [model.rvt]
set -e
model=${1:+$(realpath "$1")}
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build -v q -nologo src/Selmemex.csproj >/dev/null
dotnet build -v q -nologo stubs/RevitHost/RevitHost.csproj >/dev/null
source stubs/Portal/portal.sh
[ -f src/bin/Debug/net48/exportbimit.ini ] || cp stubs/Portal/exportbimit.ini src/bin/Debug/net48/exportbimit.ini
run=(mono stubs/RevitHost/bin/Debug/net48/RevitHost.exe src/bin/Debug/net48/Selmemex.addin ${model:+"$model"})
if [ -n "$DISPLAY" ]; then "${run[@]}"; else xvfb-run -a -s "-screen 0 1280x1024x24" "${run[@]}"; fi
