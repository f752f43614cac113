#!/usr/bin/env bash
# Starts the GalveZoUlti service as Windows would: PostgreSQL and the SQL Server stand-in, the
# service's ImagePath in Mono's registry (MONO_REGISTRY_PATH), then mono-service in the
# foreground. SIGTERM or Ctrl-C stops it. Its log: GalveZo/bin/Debug/net48/log/log_<date>.txt
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/GalveZo" -nologo -v q
bash "$root/scripts/db.sh"
bin="$root/GalveZo/bin/Debug/net48"
export MONO_IOMAP=all MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$root/.registry}
bash "$root/scripts/register.sh" GalveZoUlti "$bin/GalveZo.exe"
cd "$bin"
exec mono-service --no-daemon -l:"$bin/GalveZo.lock" GalveZo.exe "$@"
