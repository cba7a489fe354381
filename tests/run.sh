#!/usr/bin/env bash
# Builds Setup.exe, then runs it as a user does, from temporary folders with scripts written here.
cd "$(dirname "$0")/.." || exit 1
xbuild Setup.csproj > /tmp/setup-build.log 2>&1 || { cat /tmp/setup-build.log; echo "0 passed, 1 failed"; exit 1; }
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0 failed=0

check() { # NAME CONDITION...
  local name=$1; shift
  if "$@"; then passed=$((passed + 1)); echo "ok   $name"; else failed=$((failed + 1)); echo "FAIL $name"; fi
}

# folder DIR [SCRIPT]: a copy of the tool in DIR, with Setup.cmd holding SCRIPT if it is given
folder() {
  mkdir -p "$1" && cp bin/Setup.exe "$1/"
  [ $# -lt 2 ] || printf '%s\n' "$2" > "$1/Setup.cmd"
}

# Runs the tool with no DISPLAY from the work folder, so a window could not open; prints its exit code.
run_no_window() { (cd "$work" && env -u DISPLAY timeout 30 mono "$1/Setup.exe" > /dev/null 2>&1; echo $?); }

folder "$work/noscript" && touch "$work/noscript/NOUI.FLG"
check "NOUI.FLG without Setup.cmd exits 0" [ "$(run_no_window "$work/noscript")" = 0 ]

folder "$work/noui" 'pwd > ran.txt; head -c 200000 /dev/zero; head -c 200000 /dev/zero >&2; exit 3' && touch "$work/noui/NOUI.FLG"
rc=$(run_no_window "$work/noui")
check "NOUI.FLG runs the script in the exe's folder, through more output than a pipe holds, and returns its exit code" \
  [ "$rc" = 3 -a "$(cat "$work/noui/ran.txt" 2>/dev/null)" = "$work/noui" ]

folder "$work/My SPTest/kit" 'touch ran.txt; exit 4'
rc=$(run_no_window "$work/My SPTest/kit")
check "a path with sptest in any case runs the script with no window" [ "$rc" = 4 -a -f "$work/My SPTest/kit/ran.txt" ]

folder "$work/ui" 'for m in AMDSDK_Setup IntelXTU_Setup RealtekSDK_Setup HyperXSDK_Setup; do sleep 1; touch $m.done; done
sleep 1; touch Reboot_Chk.done; sleep 2; touch last.txt; exit 5'
touch "$work/ui/Reboot_Chk.done" "$work/ui/Old.done"
(cd "$work" && timeout 60 xvfb-run -a mono "$work/ui/Setup.exe" > /dev/null 2>&1); rc=$?
late=$(( $(date +%s) - $(stat -c %Y "$work/ui/last.txt" 2>/dev/null || echo 0) ))
echo "closed $late s after the script's last step"
check "the window follows the markers, closes soon after the script ends and clears them" \
  [ "$rc" = 5 -a "$late" -le 5 -a -z "$(ls "$work/ui" | grep '\.done$')" ]

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
