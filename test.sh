#!/bin/bash
# Builds the three programs and runs all tests under Mono and Xvfb, inside a private network
# namespace (no broadcast or multicast of a test leaves this machine) and a private mount
# namespace (an empty tmpfs on /usr/share/PrinoRel-Config, HOME and XDG_DATA_HOME in a temp folder).
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
dotnet build PrinoRel.sln -c Release -nologo -v q
# The PowerShell global tool behind the Windows PowerShell stand-in in stubs/.
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
work=$(mktemp -d /tmp/prinorel-test.XXXXXX)
netns=prinorel-test-$$
cleanup() { ip netns del "$netns" 2>/dev/null || true; rm -rf "$work"; }
trap cleanup EXIT
mkdir -p /usr/share/PrinoRel-Config "$work/home" "$work/data" "$work/tmp"
ip netns add "$netns"
ip netns exec "$netns" sh -c 'ip link set lo up; ip link add v0 type veth peer name v1;
  ip addr add 10.77.0.1/24 dev v0; ip addr add 10.77.0.2/24 dev v1;
  ip link set v0 up; ip link set v1 up; ip route add default dev v0'
set +e
ip netns exec "$netns" unshare -m sh -c '
  mount -t tmpfs tmpfs /usr/share/PrinoRel-Config &&
  cd "$1" && HOME="$1/home" XDG_DATA_HOME="$1/data" TMPDIR="$1/tmp" MONO_IOMAP=all \
  xvfb-run -a -s "-screen 0 1280x800x24" mono --debug "$2" "$3" -parallel none -noshadow -noappdomain' sh \
  "$work" "$runner" "$root/tests/PrinoRel.Tests/bin/Release/net48/PrinoRel.Tests.dll" | tee "$work/output.txt"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+" "$work/output.txt" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ] && [ "$total" -gt 0 ]
