#!/bin/bash
# Installs and starts what is missing, then builds and runs the tests under Mono on a virtual display.
cd "$(dirname "$0")/.." && . tools/setup.sh && xvfb-run -a dotnet test tests
