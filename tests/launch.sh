#!/bin/bash
# Starts Launcher.exe as a player would, from a copy of bin/ (the game folder) and another working
# directory, with a fresh HOME so that Mono's registry starts empty. Needs an X display: make test.
root=$(mktemp -d)
trap 'kill $answer 2>/dev/null; rm -rf "$root"' EXIT
passed=0 failed=0

# Presses OK on any message box, leaving a mark that one was shown.
while :; do
    for w in $(xdotool search --onlyvisible --name . 2>/dev/null); do
        touch "$root/box"
        xdotool key --window "$w" Return 2>/dev/null
    done
    sleep 0.2
done &
answer=$!

# launch NAME SETUP: runs SETUP in a fresh game folder, then the launcher; sets game, out, rc, box.
launch() {
    case=$1 game=$root/$1/game
    export HOME=$root/$1/home
    mkdir -p "$game" "$HOME" && cp -r bin/. "$game" && (cd "$game" && eval "$2")
    rm -f "$root/box"
    # The game writes to the same pipe, so this waits for it too.
    out=$(cd "$HOME" && timeout 60 mono "$game/Launcher.exe"; echo $? > "$root/rc")
    rc=$(< "$root/rc")
    box=no
    [ -e "$root/box" ] && box=yes
}

check() {
    if eval "$1"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $case: $1"; fi
}

# The folder of a key under HKCU\Software\Classes in Mono's registry.
key() { echo "$HOME/.mono/registry/CurrentUser/software/classes/$1"; }
# value KEY TEXT: the key holds a value TEXT.
value() { grep -sqF ">$2</value>" "$(key "$1")/values.xml"; }

launch missing 'rm Uran.dll'
check '[ $box = yes ] && [ $rc = 1 ]'
check '[ ! -e "$HOME/.mono/registry" ] && [[ $out != *PS2* ]]'

launch unstartable 'rm PS2.exe && touch PS2.exe'
check '[ $box = yes ] && [ $rc = 1 ]'

dlg='{03d23a20-f860-4a85-8212-38d367f21b8e}' ctl='{50dc5efd-9a6f-46fd-ade0-e992f954426f}'
launch all :
check '[ $box = no ] && [ $rc = 0 ] && [ "$out" = "PS2 running in $game" ]'
check 'value typelib/$dlg/1.2 StubDlg && value typelib/$dlg/1.2/0/win32 "$game/COMDLG32.OCX"'
check 'value typelib/$ctl/2.1 StubCtl && value typelib/$ctl/2.1/0/win32 "$game/COMCTL32.OCX"'
check 'value "clsid/{d8958ac7-80f9-4281-b7c2-24b048241606}" StubCtl.Tree.2'
check 'value "clsid/{d8958ac7-80f9-4281-b7c2-24b048241606}/inprocserver32" "$game/COMCTL32.OCX"'
check 'value stubdlg.dialog "{E80F881B-604B-4DEC-9BEA-C57778394469}"'
check '[ ! -e "$(key "clsid/{88a37705-d062-4ca2-bd6f-1b928fc9ef34}")" ]'

launch notypelib 'echo "not a type library" > COMCTL32.OCX'
check '[ $box = yes ] && [ $rc = 0 ] && [[ $out == *PS2* ]]'
check 'value typelib/$dlg/1.2 StubDlg && [ ! -e "$(key typelib/$ctl)" ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
