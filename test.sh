#!/usr/bin/env bash
# Builds everything and runs the tests: ./test.sh
set -e
cd "$(dirname "$0")"
export NTP_SERVERS=127.0.0.1
. ./stubs/start.sh ntp
dotnet build UzFiscalModuleSicNt.sln -nologo -v q
dotnet test tests --no-build -nologo
