#!/usr/bin/env bash
# Builds Uninstall.exe, then starts it under Mono as a user does, one test a job, each on a temporary
# install folder holding a copy of the exe, with HOME pointed at a temporary folder so that the
# Desktop and Mono's registry are the test's own. Needs an X display (xvfb-run -a) and xdotool.
set -u
cd "$(dirname "$0")/.."
dotnet build src -c Release -v q -nologo || exit 1
exe=$PWD/src/bin/Release/net48/Uninstall.exe
stubs=$PWD/stubs
key=.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/vae-430\ demo
passed=0 failed=0

prepare() { # $1: the install folder's name
  export HOME=$(mktemp -d)
  dir=$HOME/$1 link=$HOME/Desktop/VAE-430\ Demo.lnk
  mkdir -p "$dir/data" "$HOME/Desktop" "$HOME/$key"
  cp "$exe" "$dir/"
  touch "$dir/readme.txt" "$dir/data/log.txt" "$link"
}

answer_box() { # $1: the key that answers the box the remover shows
  local box
  box=$(timeout 20 xdotool search --sync --name "VAE-430 Demo" | head -1)
  if [ -n "$box" ]; then xdotool key --window "$box" "$1"; else kill $!; fi
  wait $!
  [ -n "$box" ]
}

check() { # $1: the test's name; the rest: its command
  local name=$1; shift
  if "$@"; then passed=$((passed + 1)); echo "ok: $name"; else failed=$((failed + 1)); echo "FAILED: $name"; fi
}

silent_removal() {
  prepare "Demo Install"
  cp /bin/sleep "$dir/VAE-430 Demo.exe"
  "$dir/VAE-430 Demo.exe" 60 & local demo=$!
  PATH=$stubs:$PATH timeout 30 mono "$dir/Uninstall.exe" "$dir" --YES || return 1
  wait $demo; [ $? -gt 128 ] && [ ! -e "$link" ] && [ ! -e "$HOME/$key" ] || return 1
  for _ in 1 2 3 4 5 6 7 8 9 10; do [ -e "$dir" ] || return 0; sleep 1; done
  return 1
}

confirmation_no_keeps_all() {
  prepare demo
  PATH=$stubs:$PATH mono "$dir/Uninstall.exe" "$dir" &
  answer_box Escape && sleep 3 && [ -f "$dir/readme.txt" ] && [ -f "$dir/data/log.txt" ] \
    && [ -f "$dir/Uninstall.exe" ] && [ -e "$link" ] && [ -e "$HOME/$key" ]
}

confirmation_yes_from_its_folder() {
  prepare demo
  (cd "$dir" && PATH=$stubs:$PATH exec mono Uninstall.exe) &
  answer_box Return && sleep 3 && [ ! -e "$dir" ] && [ ! -e "$link" ]
}

failure_notice_without_cmd() {
  prepare demo
  PATH=/usr/bin:/bin mono "$dir/Uninstall.exe" "$dir" --yes &
  answer_box Return && [ -d "$dir" ]
}

percent_folder_keeps_itself() {
  prepare "100% demo"
  PATH=$stubs:$PATH timeout 30 mono "$dir/Uninstall.exe" "$dir" --yes && sleep 3 \
    && [ "$(ls -A "$dir")" = Uninstall.exe ]
}

check "silent removal" silent_removal
check "confirmation: No keeps everything" confirmation_no_keeps_all
check "confirmation: Yes, started from its folder, removes it" confirmation_yes_from_its_folder
check "failure notice without cmd.exe" failure_notice_without_cmd
check "a folder with % keeps itself and its remover" percent_folder_keeps_itself
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
