#!/usr/bin/env bash
# Builds the tool, runs it as a user does on the map in tests/ and checks both reports.
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q || exit 1
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/map" "$work/mod/tool"
cp tests/definition.csv tests/provinces.bmp "$work/map/"
(cd "$work/mod/tool" && mono "$OLDPWD/src/bin/Debug/Map Color Tool.exe") || exit 1

passed=0 failed=0
check() { # name, report, what it must say
    if diff -u <(printf "$3") "$work/map/$2"; then passed=$((passed + 1)); else echo "FAIL: $1"; failed=$((failed + 1)); fi
}
# Job 1: ids 2 and 4, 5 have no pixels; 1 and 3 are placed.
check "unused provinces" unused.txt '2\n4 => 5 (2)\n'
# Job 2: Small has 2 pixels, Big 39 (left out), 0:0:255 has no definition.
check "small provinces and stray pixels" small.txt \
    'Stray pixels! Color: 0:0:255\n(1) (6, 0)\n\nProvince: Small Color: 0:255:0\n(2) (0, 5) (1, 5)\n\n'

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
