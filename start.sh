#!/usr/bin/env bash
# Runs the built Windows Forms program under Mono in Xvfb, inside the stand-in environment of
# stubs/env.sh, passing every switch through: ./start.sh [--selftest out.txt | --screenshot shot.png network | ...]
root=$(cd "$(dirname "$0")" && pwd)
. "$root/stubs/env.sh" && exec xvfb-run -a -f "$VELNELIX_STATE/Xauthority" mono "$root/VelneLix/src/bin/Debug/net48/VelneLix.exe" "$@"
