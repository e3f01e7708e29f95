#!/usr/bin/env bash
# Runs Setup.exe through the launcher as a user would: HOME is a fresh folder, message boxes are
# answered by clicking their buttons on $DISPLAY. Mono's trace of MessageBox.Show gives each box's
# text. Prints "PASS name" or "FAIL name" for each check.
set -u
run="$(cd "$(dirname "$0")/.." && pwd)/stubs/run"; o=$TEST_OUT/setup; mkdir -p "$o/tmp" "$o/u" "$o/home"
# Its own HOME, as the harnesses run before it share the caller's.
export HOME=$o/home TMPDIR=$o/tmp MONO_ENV_OPTIONS=--trace=M:System.Windows.Forms.MessageBox:Show
I=$HOME/.local/share/Programs/SecretCapture
# A failed check ends what it started, so the next check starts clean.
ok() { if [ $? = 0 ]; then echo "PASS $1"; else echo "FAIL $1"; kill $(jobs -p) 2>/dev/null; fi; }
try() { local i; for i in $(seq 50); do "$@" && return; sleep .2; done; return 1; }
# The X window named $1 once it is viewable; a Mono control's window carries its text as its name.
w() { local x; x=$(xwininfo -root -tree | awk -v n="\"$1\":" '$2 == n { print $1; exit }') &&
  [ -n "$x" ] && xwininfo -id "$x" | grep -q IsViewable && echo "$x"; }
gone() { ! xwininfo -id "$1" >/dev/null 2>&1; }
click() { x=$(try w "$1") && xdotool mousemove --window "$x" 10 10 click 1; }
press() { click "$1" && try gone "$x"; }
k=0; start() { k=$((k + 1)); "$run" "$@" >"$o/log$k" 2>&1 & pid=$!; }
ended() { try eval '! kill -0 $pid 2>/dev/null'; }
# True when a box of the last started run had a text holding $1.
said() { tr '\n' ' ' <"$o/log$k" | grep -o 'MessageBox:Show ([^[]*\[STRING:[^:]*:[^]]*' | grep -q "$1"; }
sleep 0 & dead=$!; wait $dead

"$run" "$SETUP_EXE" --extract "$o/x" >/dev/null 2>&1 && cmp -s "$o/x/SecretCapture.exe" "$SC_EXE" &&
  cmp -s "$o/x/SecretCapture.exe.config" "$SC_EXE.config"; ok setup-extract

# "설치" stops at the Start-menu shortcut (no WScript.Shell here) and rolls back; one Setup run each
# time, as Mono keeps the app mutex of the first attempt.
install() { start "$SETUP_EXE"; click 설치 && press OK && said '변경 사항을 복구했습니다' && press 취소 && ended; }
install && [ ! -e "$I" ] && [ -z "$(find "$HOME/.mono" -iname secretcapture; grep -rl SecretCapture "$HOME/.mono")" ]
ok setup-install-rolls-back
mkdir -p "$I"; echo old >"$I/SecretCapture.exe"
install && [ "$(ls "$I")" = SecretCapture.exe ] && [ "$(cat "$I/SecretCapture.exe")" = old ]; ok setup-install-keeps-old-exe

"$run" "$SETUP_EXE" --extract "$I" >/dev/null 2>&1; cp "$SETUP_EXE" "$I/Uninstall.exe"; echo keep >"$I/photo.png"
start "$SETUP_EXE" /remove $dead; press No && ended && said 제거하시겠습니까 && [ "$(ls "$I" | wc -l)" = 4 ]; ok setup-remove-no
start "$SETUP_EXE" /remove $dead; press Yes && press OK && ended && said '제거가 완료되었습니다.' &&
  [ "$(ls "$I" 2>/dev/null)" = photo.png ] && [ "$(cat "$I/photo.png")" = keep ]; ok setup-remove-yes

cp "$SETUP_EXE" "$o/u/Uninstall.exe"; start "$o/u/Uninstall.exe" /uninstall; first=$pid
ended && h=$(ls "$TMPDIR"/SecretCapture-uninstall-*.exe) && cmp -s "$h" "$SETUP_EXE" && try w No >/dev/null &&
  said 제거하시겠습니까 && pgrep -f "$h /remove $first\$" >/dev/null; ok setup-uninstall-hands-off
press No

"$run" "$SETUP_EXE" --extract "$I" >/dev/null 2>&1; start "$SETUP_EXE" /update $dead normal
press OK && ended && said '업데이트 설치를 완료하지 못했습니다' && try pgrep -f "$I/SecretCapture.exe --skip-update-once\$" >/dev/null
ok setup-update-relaunches
kill $(jobs -p) $(pgrep -f "$o/|$I/") 2>/dev/null; true
