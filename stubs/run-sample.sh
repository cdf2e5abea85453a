#!/usr/bin/env bash
# Starts the program on a copy of the sample machine in stubs/sample (device file and registry),
# so that a run never changes stubs/.
set -e
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo
bash stubs/build.sh src/bin/Debug/net48
machine=$(mktemp -d)
cp -r stubs/sample/. "$machine"
echo "sample machine: $machine"
export SETUPAPI_STUB_FILE="$machine/devices.txt" MONO_REGISTRY_PATH="$machine/registry"
mono src/bin/Debug/net48/GarraRex.exe
