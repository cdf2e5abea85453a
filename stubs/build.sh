#!/usr/bin/env bash
# Builds the stand-in for Windows' device calls (setupapi.c) into the folder given,
# under the four names that DeviceInfo imports, beside the program.
set -e
gcc -shared -fPIC -O2 -Wall -o "$1/setupapi.dll" "$(dirname "$0")/setupapi.c"
for name in cfgmgr32.dll Newdev.dll kernel32.dll; do
    cp "$1/setupapi.dll" "$1/$name"
done
