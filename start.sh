#!/bin/bash
# Builds the program if needed and starts it with the stand-ins of stubs/ in place of the Windows
# programs that it drives. Each of the eleven support files missing from bin/ beside the
# executable is filled: winws.exe from stubs/, the others empty. A file already there is kept.
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/src" -v q --nologo
out="$root/src/bin/Debug/net48"
mkdir -p "$out/bin"
[ -e "$out/bin/winws.exe" ] || cp "$root/stubs/winws.exe" "$out/bin/winws.exe"
for file in WinDivert.dll WinDivert64.sys cygwin1.dll ipset-discord.txt list-discord.txt \
    list-general.txt quic_initial_www_google_com.bin tls_clienthello_www_google_com.bin \
    COD_FIXv2.bat VPN.bat; do
    [ -e "$out/bin/$file" ] || : > "$out/bin/$file"
done
export PATH="$root/stubs:$PATH" MONO_IOMAP=all XDG_DATA_HOME="$root/stubs/appdata"
exec mono "$out/ZAPERTOBHOD.exe"
