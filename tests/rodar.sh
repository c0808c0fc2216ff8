#!/usr/bin/env bash
# Builds everything and runs the tests under Mono inside a virtual display, with a throwaway HOME
# so that no test touches the user's own data or registry.
set -eu
cd "$(dirname "$0")/.."
dotnet build -nologo -v q -clp:ErrorsOnly src/Gravata4W.csproj
dotnet build -nologo -v q -clp:ErrorsOnly tests/Testes.csproj
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
casa=$(mktemp -d)
trap 'rm -rf "$casa"' EXIT
set +e
HOME=$casa MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/Testes.dll -noappdomain -parallel none | tee "$casa/saida"
rc=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$casa/saida" |
  while read -r t e f s; do echo "$((t - f - s)) passed, $((f + e)) failed, $s skipped"; done
exit "$rc"
