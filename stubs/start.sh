#!/usr/bin/env bash
# Starts Print.Events with what it needs from stubs/: the stand-in printers (setup.sh), the Sentry
# stand-in on 127.0.0.1:8765 (envelopes in ~/.config/sentry-standin) and, when there is no display,
# Xvfb for WinForms. Both programs run as native executables from bundle/ (bundle.sh), so that each
# finds the other by process name. The program prints where it listens; Ctrl+C stops it.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
bash "$top/stubs/setup.sh"
dotnet build "$top/Print.Events.sln" -nologo -v q
curl -s -o /dev/null http://127.0.0.1:8765/ || { python3 "$top/stubs/sentry/sentry_standin.py" & sleep 1; }
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
    export DISPLAY=:99
fi
bash "$top/stubs/bundle.sh"
cd "$top/bundle"
exec ./Print.Events.exe
