#!/usr/bin/env bash
# Builds Lanravik and its tests, runs them under Mono in a virtual X display, and ends with the
# plain "N passed, N failed" line read from the runner's XML report.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Lanravik.Tests.csproj -c Release -nologo -v quiet
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
report=$(mktemp)
status=0
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1400x1000x24" mono "$runner" tests/bin/Release/net48/Lanravik.Tests.dll -parallel none -noshadow -xml "$report" "$@" || status=$?
python3 - "$report" <<'PY'
import sys, xml.etree.ElementTree as ET
a = [x for x in ET.parse(sys.argv[1]).getroot().iter("assembly")]
p = sum(int(x.get("passed", 0)) for x in a); f = sum(int(x.get("failed", 0)) + int(x.get("errors", 0) or 0) for x in a)
print(f"{p} passed, {f} failed")
PY
exit $status
