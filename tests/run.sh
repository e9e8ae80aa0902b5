#!/usr/bin/env bash
# Builds the program and its tests for net48 and runs them under Mono with the NUnit console runner,
# inside Xvfb because the window tests open forms.
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ObnoLin.Tests/ObnoLin.Tests.csproj -c Release -nologo -v q
export MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.16.3/tools/nunit3-console.exe"
status=0
xvfb-run -a mono "$runner" tests/ObnoLin.Tests/bin/Release/net48/ObnoLin.Tests.dll --result=tests/TestResult.xml --noheader || status=$?
summary=$(grep -o '<test-run [^>]*' tests/TestResult.xml | head -1)
passed=$(sed -n 's/.* passed="\([0-9]*\)".*/\1/p' <<<"$summary")
failed=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<<"$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
