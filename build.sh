#!/usr/bin/env bash
# Builds every part (and the stand-ins in stubs/); with "test", runs the tests too.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# The stand-ins in stubs/ that are native libraries are built with the machine's gcc.
for b in stubs/*/build.sh; do if [ -f "$b" ]; then bash "$b"; fi; done
if [ "${1:-}" = "test" ]; then
  dotnet test TalraNix.sln
else
  dotnet build TalraNix.sln
fi
