#!/usr/bin/env bash
# Builds both parts and the tests, starts PostgreSQL and the SQL Server stand-in, and runs the
# tests under Mono with a registry, an event log and backslash paths of their own.
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build tests -nologo -v q || exit 1
bash scripts/db.sh || exit 1
export MONO_IOMAP=all MONO_REGISTRY_PATH=$(mktemp -d) MONO_EVENTLOG_TYPE=local:$(mktemp -d)
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/GalveZo.Tests.dll -noshadow | tee /tmp/galvezo-tests.out
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' /tmp/galvezo-tests.out |
  awk '{ print "tests: " ($1 - $2 - $3) " passed, " ($2 + $3) " failed" }'
exit "$status"
