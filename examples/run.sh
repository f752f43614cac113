#!/usr/bin/env bash
# Builds and runs the TigerDbFuncs example. The host's part: the GmtFileWatcher service's
# ImagePath in Mono's registry points at the example's folder, where ServerCfg.ini lies.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/examples/TigerDbFuncsExample" -nologo -v q > /dev/null
bin="$root/examples/TigerDbFuncsExample/bin/Debug/net48"
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$root/.registry}
bash "$root/scripts/register.sh" GmtFileWatcher "$bin/TigerDbFuncsExample.exe"
mono "$bin/TigerDbFuncsExample.exe"
