#!/bin/bash
# Starts Plati on a virtual display, with Plati.ini and the Help manuals beside the exe.
cd "$(dirname "$0")/.." && . tools/setup.sh && dotnet build Plati.csproj -v q -nologo && \
  cd bin/Debug/net48 && MONO_IOMAP=all xvfb-run -a mono Plati.exe "$@"
