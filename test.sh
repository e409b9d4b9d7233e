#!/usr/bin/env bash
# Builds the add-in, the stand-ins and the tests, and runs the tests under Mono and Xvfb against
# the portal stand-in. Ends with a line "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
source stubs/Portal/portal.sh
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/Selmemex.Tests 2>&1 | tee .portal/test.log
status=$?
summary=$(grep -E "^(Passed|Failed)!" .portal/test.log | tail -1)
passed=$(sed -E 's/.*Passed: *([0-9]+).*/\1/' <<< "$summary")
failed=$(sed -E 's/.*Failed: *([0-9]+),.*/\1/' <<< "$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ -n "$summary" ]
