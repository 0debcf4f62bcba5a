#!/bin/bash
# Starts Plati on a virtual display, with Plati.ini and the Help manuals beside the exe, on freshly built databases;
# Install/update.sql is put beside the exe as a pending update, which Login applies.
cd "$(dirname "$0")/.." && . tools/setup.sh && bash tools/databases.sh && dotnet build Plati.csproj -v q -nologo && \
  cp Install/update.sql bin/Debug/net48/ && cd bin/Debug/net48 && MONO_IOMAP=all xvfb-run -a mono Plati.exe "$@"
