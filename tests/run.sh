#!/usr/bin/env bash
# Builds the program and runs it through Main: its own self-test, then the batch command and its mistakes.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q || exit 1
exe=bin/Release/net48/ProductImageFactory.exe
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
passed=0 failed=0
check() { if [ "$2" = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi; }

mono "$exe" --self-test "$tmp/self"; code=$?
head -n 1 "$tmp"/self/self-test-*/self-test-result.txt | grep -q PASS; check "self-test exits 0 and writes PASS" $((code + $?))

input=$(echo "$tmp"/self/self-test-*/"中文 路径 - 输入图片")
mono "$exe" "$input" "$tmp/out" --format png --prefix 图- --start 7 --max-width 50 --max-height 40 >/dev/null; code=$?
[ "$code" = 1 ] && ls "$tmp"/out/图-00{07,08,09,10,11}.png >/dev/null && [ ! -e "$tmp/out/图-0012.png" ] \
  && grep -q '"99-损坏.jpg","","失败"' "$tmp"/out/manifest-*.csv; check "batch writes numbered PNGs and a manifest, exits 1 for the corrupt sample" $?

mono "$exe" "$tmp/missing" "$tmp/out2" 2>"$tmp/err"; code=$?
[ "$code" = 2 ] && grep -q missing "$tmp/err" && ! grep -q "   at " "$tmp/err"; check "a missing input folder exits 2 with a message" $?

mono "$exe" "$input" "$tmp/out3" --start seven 2>"$tmp/err"; code=$?
[ "$code" = 2 ] && grep -q -- --max-width "$tmp/err" && [ ! -e "$tmp/out3" ]; check "a wrong command line exits 2 with the usage" $?

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
