# The stand-in environment of the VelneLix Windows Forms program: `. stubs/env.sh` from the repo
# root (bash). Puts the stand-ins of stubs/bin on PATH, loads the native stand-ins of out/native
# (stubs/native/build.sh), keeps every stand-in's state, Mono's HKLM registry and the temp folder in
# $VELNELIX_STATE (default .run/state), points the program's licence server and network
# (VELNELIX_LICENSE_SERVER, VELNELIX_NET) at this machine, and starts the local licence and DNS
# stand-ins (stubs/license_server.py, stubs/dns_server.py) unless they already run.
# Safe under `set -euo pipefail`.
_vl_root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export VELNELIX_STATE="${VELNELIX_STATE:-$_vl_root/.run/state}"
mkdir -p "$VELNELIX_STATE/tmp" "$VELNELIX_STATE/registry" "$VELNELIX_STATE/appdata/Microsoft/WindowsApps"
export PATH="$_vl_root/stubs/bin:$PATH"
export LD_PRELOAD="$_vl_root/out/native/libkernel32.so"
export LD_LIBRARY_PATH="$_vl_root/out/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Mono keeps HKLM here (HKCU stays in ~/.mono/registry); Tools.CleanTemp empties the temp folder, so
# build.sh and start.sh keep xvfb-run's auth file out of it (-f).
export MONO_REGISTRY_PATH="$VELNELIX_STATE/registry"
export TMPDIR="$VELNELIX_STATE/tmp"
# Sys.HasWinget looks for %LOCALAPPDATA%\Microsoft\WindowsApps\winget.exe: LocalApplicationData is
# $XDG_DATA_HOME under Mono, and MONO_IOMAP turns the backslashes into folders.
export XDG_DATA_HOME="$VELNELIX_STATE/appdata" MONO_IOMAP=all
ln -sf "$_vl_root/stubs/bin/winget" "$XDG_DATA_HOME/Microsoft/WindowsApps/winget.exe"
export VELNELIX_LICENSE_SERVER="http://127.0.0.1:8787" VELNELIX_NET="127.0.0.1"
for _vl_srv in "license_server.py 8787" "dns_server.py 127.0.0.1 127.0.0.2"; do
  _vl_pid="$VELNELIX_STATE/${_vl_srv%%.py*}.pid"
  if ! { [ -f "$_vl_pid" ] && kill -0 "$(cat "$_vl_pid")" 2>/dev/null; }; then
    LD_PRELOAD= setsid python3 "$_vl_root/stubs/"$_vl_srv </dev/null >>"$VELNELIX_STATE/${_vl_srv%%.py*}.log" 2>&1 &
    echo $! >"$_vl_pid"
    sleep 0.3
  fi
done
unset _vl_root _vl_srv _vl_pid
