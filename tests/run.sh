#!/usr/bin/env bash
# Builds both programs and the tests, starts what the tests need (Xvfb when no display is set, the
# MF stand-in) and runs all tests under Mono. Usage, from the repository root: bash tests/run.sh
set -u
cd "$(dirname "$0")/.."
dotnet build Security.slnx -nologo -v q || exit 1

work=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$work"' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb -displayfd 3 -screen 0 1280x1024x24 3>"$work/display" >/dev/null 2>&1 & pids+=($!)
  for _ in $(seq 50); do [ -s "$work/display" ] && break; sleep 0.2; done
  export DISPLAY=":$(cat "$work/display")"
fi
port=${MF_STUB_PORT:-18765}
export MF_STUB_LOG="$work/mf.log"
: > "$MF_STUB_LOG"
python3 stubs/mf_server.py --port "$port" --log "$MF_STUB_LOG" >"$work/mf.out" 2>&1 & pids+=($!)
for _ in $(seq 50); do grep -q listening "$work/mf.out" && break; sleep 0.2; done
export http_proxy="http://127.0.0.1:$port" MONO_IOMAP=all MONO_BROWSER_ENGINE=webkit

packages=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -parallel none | tee "$work/result"
rc=${PIPESTATUS[0]}
total=$(grep -o 'Total: [0-9]*' "$work/result" | tail -1 | grep -o '[0-9]*')
failed=$(( $(grep -o 'Failed: [0-9]*' "$work/result" | tail -1 | grep -o '[0-9]*') + $(grep -o 'Errors: [0-9]*' "$work/result" | tail -1 | grep -o '[0-9]*') ))
skipped=$(grep -o 'Skipped: [0-9]*' "$work/result" | tail -1 | grep -o '[0-9]*')
echo "$(( total - failed - skipped )) passed, $failed failed"
exit $rc
