#!/usr/bin/env bash
# Builds the launcher, lays out a package whose integrity.sig is not the maker's, and runs both jobs on it.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/cysarix-release-launcher" -c Release -nologo -v q || exit 1
pkg=$(mktemp -d)
trap 'rm -rf "$pkg"' EXIT
cp "$root"/src/cysarix-release-launcher/bin/Release/net48/cysarix-release-launcher.exe* "$pkg"/
mkdir "$pkg/runtime"
head -c 256 /dev/urandom > "$pkg/runtime/electron.exe"
(cd "$pkg" && sha256sum runtime/electron.exe > integrity.manifest)
head -c 384 /dev/urandom > "$pkg/integrity.sig"
exe="$pkg/cysarix-release-launcher.exe"
passed=0 failed=0
check() { if [ "$2" = "$3" ]; then passed=$((passed+1)); echo "ok: $1"; else failed=$((failed+1)); echo "FAIL: $1: got '$2', want '$3'"; fi; }

env -u DISPLAY timeout 60 mono "$exe" --verify-only
check "--verify-only refuses a package not signed by the maker" "$?" 12

# Under a display: the dialog's window name, then the exit code after OK is pressed on it.
start_job='mono "$1" & pid=$!
win=$(timeout 60 xdotool search --sync --name cysarix | head -n 1)
name=$(xdotool getwindowname "$win")
xdotool key --window "$win" Return
timeout 30 tail --pid="$pid" -f /dev/null
kill "$pid" 2>/dev/null; wait "$pid"
echo "$name, exit $?"'
check "no argument shows the dialog and exits 12" "$(timeout 120 xvfb-run -a bash -c "$start_job" start "$exe" 2>/dev/null)" "cysarix 黑金版, exit 12"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
