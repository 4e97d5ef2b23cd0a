#!/bin/sh
# Builds Daftar, Setup and the tests, then runs the tests under Mono with a fresh home folder, so
# the per-user folders and Mono's registry start empty. Windows need a display: run it under
# xvfb-run -a where there is none.
cd "$(dirname "$0")" || exit 1
dotnet build Tests/Tests.csproj || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.16.3/tools/nunit3-console.exe"
home=$(mktemp -d)
HOME="$home" mono "$runner" Tests/bin/Debug/net48/Tests.dll --noresult --work="$home" > "$home/log" 2>&1
status=$?
cat "$home/log"
sed -n 's/.*Test Count: [0-9]*, Passed: \([0-9]*\), Failed: \([0-9]*\),.*/\1 passed, \2 failed/p' "$home/log"
rm -rf "$home"
exit $status
