#!/usr/bin/env bash
# Builds the whole program and runs its tests under Mono. Installs the Debian packages it needs
# when they are missing. The last line is "N passed, N failed".
set -eo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v snmpsimd >/dev/null || need+=(snmpsim)
[ -f /usr/lib/cli/Nini-1.1/Nini.dll ] || need+=(libnini-cil-dev)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build PrinterAgent.sln -nologo -v q

bash stubs/printers/start.sh
trap 'bash stubs/printers/stop.sh' EXIT

out=$(mktemp)
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll | tee "$out" || true
totals=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$out" | tail -1)
total=$(echo "$totals" | sed -E 's/Total: ([0-9]+).*/\1/')
errors=$(echo "$totals" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$totals" | sed -E 's/.*Failed: ([0-9]+)/\1/')
echo "$(( ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ "${total:-0}" -gt 0 ] && [ "${failed:-0}" -eq 0 ] && [ "${errors:-0}" -eq 0 ]
