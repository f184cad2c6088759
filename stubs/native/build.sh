#!/bin/sh
# Builds every stub DLL stand-in stubs/native/<name>.c into out/native/lib<name>.so (gcc).
# ntdll comes first: kernel32 and advapi32 link to it, as on Windows. Run from anywhere.
set -e
root=$(cd "$(dirname "$0")/../.." && pwd)
out="$root/out/native"
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libntdll.so" "$root/stubs/native/ntdll.c"
# .NET (Core's GameBoost) looks "ntdll.dll" up under that name only.
ln -sf libntdll.so "$out/ntdll.dll"
for c in "$root"/stubs/native/*.c; do
  n=$(basename "$c" .c)
  [ "$n" = ntdll ] && continue
  gcc -shared -fPIC -O2 -Wall -o "$out/lib$n.so" "$c" -L"$out" -Wl,--as-needed -lntdll -Wl,-rpath,'$ORIGIN'
done
