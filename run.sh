#!/bin/bash
# Starts a program from bin/ as the device runs it: ./run.sh NaviStarter.exe, or ./run.sh Restarter.exe.
# Mono runs it with MONO_IOMAP=all, so the device paths stay as written; /Windows is the device's
# \Windows folder, on the search path, with the JBlend stand-in (JBLEND=none: no Java VM there).
# The stand-ins keep the device's state under DEVICE_DIR (default: ./device).
here=$(cd "$(dirname "$0")" && pwd)
export DEVICE_DIR=${DEVICE_DIR:-$PWD/device} MONO_IOMAP=all PATH=/Windows:$PATH
mkdir -p "$DEVICE_DIR" /Windows/java
if [ "$JBLEND" = none ]; then rm -f /Windows/jblend.exe; else install -m 755 "$here/bin/jblend/jblend.exe" /Windows/; fi
# With no display, a virtual one (Xvfb :77) is started once and stays for the programs started later.
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:77
    [ -e /tmp/.X11-unix/X77 ] || { Xvfb :77 -nolisten tcp >/dev/null 2>&1 & sleep 1; }
fi
exec mono "$here/bin/$1"
