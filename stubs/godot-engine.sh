#!/bin/sh
# Stand-in for the Godot engine (game/engine/godot.windows.editor.x86_64.exe), not the engine:
# it plays nothing. It writes the arguments that GameProcess.Run passes to its --log-file, lives
# --quit-after frames at --max-fps for --headless (a few seconds for a windowed run), exits 0.
log= headless= fps=30 frames=0 previous=
for argument in "$@"; do
    case "$previous" in
        --log-file) log=$argument ;;
        --max-fps) fps=$argument ;;
        --quit-after) frames=$argument ;;
    esac
    [ "$argument" = --headless ] && headless=1
    previous=$argument
done
[ -n "$log" ] && printf '%s\n' "godot stand-in started in $(pwd)" "$@" > "$log"
if [ -n "$headless" ]; then sleep $(( (frames + fps - 1) / fps )); else sleep 5; fi
[ -n "$log" ] && echo "godot stand-in exited 0" >> "$log"
exit 0
