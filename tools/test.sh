#!/bin/bash
# Installs and starts what is missing, builds the databases afresh, then builds and runs the tests under Mono on a
# virtual display.
cd "$(dirname "$0")/.." && . tools/setup.sh && bash tools/databases.sh && xvfb-run -a dotnet test tests
