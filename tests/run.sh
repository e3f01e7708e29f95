#!/usr/bin/env bash
# Builds the Win32 stand-in and both programs, then runs every test under one Xvfb display with
# HOME pointed at a fresh folder, and ends with "N passed, N failed".
set -u
top=$(cd "$(dirname "$0")/.." && pwd); cd "$top"
bash stubs/build || exit 1
dotnet build -nologo -v q 001_SecretCapture/Setup.csproj || exit 1
out=$(mktemp -d); export HOME="$out/home"; mkdir -p "$HOME"
export TEST_OUT="$out" SC_EXE="$top/002_SecretCapture/bin/Debug/net48/SecretCapture.exe" SETUP_EXE="$top/001_SecretCapture/bin/Debug/net48/Setup.exe"
Xvfb -displayfd 5 -screen 0 1280x1024x24 -nolisten tcp -noreset 5>"$out/display" >/dev/null 2>&1 & xvfb=$!
until [ -s "$out/display" ]; do sleep .2; done; export DISPLAY=:$(cat "$out/display")
passed=0; failed=0
# Runs one harness switch and counts the PASS and FAIL lines of its results file; a file that does
# not end in COMPLETE counts as one more failure.
harness() { timeout 600 stubs/run "$SC_EXE" "$1" "$out/$2" >"$out/$2.log" 2>&1; local f="$out/$2/$3"
  local p q; p=$(grep -c '^PASS' "$f" 2>/dev/null); q=$(grep -c '^FAIL' "$f" 2>/dev/null); grep '^FAIL' "$f" 2>/dev/null
  passed=$((passed + ${p:-0})); failed=$((failed + ${q:-0}))
  [ "$(tail -n1 "$f" 2>/dev/null)" = COMPLETE ] || { echo "FAIL $1 did not complete"; failed=$((failed + 1)); }; }
harness --feature-test feature feature-test-results.txt
harness --scroll-test scroll scroll-test-results.txt
harness --self-test self self-test-results.txt
harness --precision-test precision precision-test-results.txt
s=$(timeout 300 bash tests/setup.sh); echo "$s" | grep '^FAIL'
passed=$((passed + $(echo "$s" | grep -c '^PASS'))); failed=$((failed + $(echo "$s" | grep -c '^FAIL')))
kill $xvfb; wait $xvfb 2>/dev/null
echo "results in $out"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
