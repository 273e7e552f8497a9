#!/bin/sh
# Stand-in for the PC runtime's own build script, which a release installs as re/recomp/build.cmd:
# the real one decrypts the installed 1.11 EBOOT.BIN into re/bin_v111/EBOOT.elf and compiles the
# game into re/recomp/out_v111/mnr.exe with the release's compiler. This one takes the same steps
# on plain files, so GameSetup.Build runs against it: copy it to re/recomp/build.cmd, make it
# executable. Its folder is re/recomp, so the install root is two folders up.
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$(dirname "$here")")
cc="$root/re/tools/llvm/bin/clang.exe"
eboot="$root/hdd0/game/BCUS98167/USRDIR/EBOOT.BIN"
elf="$root/re/bin_v111/EBOOT.elf"
out="$here/out_v111"

[ -f "$cc" ] || { echo "error: the compiler is missing: $cc" >&2; exit 1; }
echo "[1/3] Decrypting EBOOT.BIN"
[ -f "$eboot" ] || { echo "error: the 1.11 update's EBOOT.BIN is missing: $eboot" >&2; exit 1; }
mkdir -p "$(dirname "$elf")" "$out"
# No encryption here: the "decrypted" EBOOT is a copy.
cp "$eboot" "$elf" || exit 1
echo "[2/3] Compiling with $cc"
{ echo "mnr built from EBOOT.elf"; cksum < "$elf"; } > "$out/mnr.exe" || exit 1
echo "[3/3] Linking $out/mnr.exe"
echo haswell > "$out/march.txt"
echo "Build finished."
