#!/usr/bin/env bash
# Builds the AI-scale stand-ins (libkernel32.so and the SFScalePlugin folder: Qt5Core.dll, SFScaleSDK.dll and the
# SFScalePlugin.exe marker) with the machine's gcc into stubs/aiscale/out/.
set -euo pipefail
cd "$(dirname "$0")"
plugin=out/SFScalePlugin
mkdir -p "$plugin"
gcc -shared -fPIC -O2 -Wall -o out/libkernel32.so kernel32.c -ldl
gcc -shared -fPIC -O2 -Wall -o "$plugin/Qt5Core.dll" qt5core.c
gcc -shared -fPIC -O2 -Wall -o "$plugin/SFScaleSDK.dll" sfscalesdk.c
# The client takes this file as the sign that the AI component is there (SFScalePlugin/SFScalePlugin.exe).
printf 'SFScalePlugin stand-in\n' > "$plugin/SFScalePlugin.exe"
