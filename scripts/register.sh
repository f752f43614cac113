#!/usr/bin/env bash
# Writes a Windows service's ImagePath into Mono's registry (MONO_REGISTRY_PATH, default .registry/),
# as the service manager would: register.sh SERVICE PATH-OF-EXE
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$root/.registry} SERVICE_NAME="$1" IMAGE_PATH="$2"
csharp -e 'var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + System.Environment.GetEnvironmentVariable("SERVICE_NAME")); key.SetValue("ImagePath", System.Environment.GetEnvironmentVariable("IMAGE_PATH")); key.Close();'
