#!/usr/bin/env bash
# Builds everything and runs the tests: starts a display for the WinForms tests and the
# SQL Server stand-in over PostgreSQL for the database tests.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -x Xvfb >/dev/null || (Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 &)
fi
bash stubs/SqlServer/start.sh
dotnet test CslaDBA.slnx
