#!/usr/bin/env bash
# The one start command: ./run.sh COMMAND [ARGS]. Builds if needed, starts the network time server and the fiscal
# module stand-in when they are not already answering, then runs the example that does the host's part.
set -e
cd "$(dirname "$0")"
export NTP_SERVERS="${NTP_SERVERS:-127.0.0.1}"
exe=example/bin/Debug/net48/Example.exe
if [ ! -f $exe ] || [ -n "$(find src stubs example \( -name '*.cs' -o -name '*.resx' -o -name '*.csproj' \) -not -path '*/obj/*' -newer $exe)" ]; then
  dotnet build stubs/FiscalModule -v q -nologo >&2
  dotnet build example -v q -nologo >&2
fi
. ./stubs/start.sh
mono $exe "$@"
