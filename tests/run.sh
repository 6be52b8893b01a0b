#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under mono, on an Xvfb display of its own
# when no display is set.
set -eu -o pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q MapleHuntMultiView.Tests.csproj
if [ -z "${DISPLAY:-}" ]; then
    n=91; while [ -e /tmp/.X11-unix/X$n ] || [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
    Xvfb :$n -screen 0 1920x1080x24 +bs -nolisten tcp >/dev/null 2>&1 & xvfb=$!
    trap 'kill $xvfb' EXIT
    export DISPLAY=:$n
    sleep 1
fi
log=$(mktemp)
status=0
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Debug/net48/MapleHuntMultiView.Tests.dll -parallel none -noshadow 2>&1 | tee "$log" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | while read -r total errors failed skipped; do
    echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
done
rm -f "$log"
exit $status
