#!/bin/bash
# Installs and starts what is missing, builds the databases afresh, then builds and runs the tests under Mono on a
# virtual display. The main-window and menu-job tests drive the real main window and its message loop, so each of their classes runs
# in a test process of its own and no window state carries over from one to another.
cd "$(dirname "$0")/.." && . tools/setup.sh && bash tools/databases.sh && xvfb-run -a dotnet test tests --filter "FullyQualifiedName!~MenuJobs&FullyQualifiedName!~MainWindowTests" &&
  for c in MainWindowTests MenuJobsOperations MenuJobsReports MenuJobsAdministration; do xvfb-run -a dotnet test tests --no-build --filter "FullyQualifiedName~$c" || exit 1; done
