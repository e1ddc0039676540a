#!/usr/bin/env bash
# Builds every project and runs every test under Mono. Needs the .NET SDK and mono-complete.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build IxvaBex.slnx -c Release
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
result=$(mktemp)
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Release/net48/IxvaBex.Tests.dll -noshadow -xml "$result" || status=$?
python3 - "$result" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $status
