#!/bin/bash
# Installs what is missing (Debian's packages), builds everything into bin/ and runs the tests.
set -e
cd "$(dirname "$0")"
packages="mono-runtime libmono-system-windows-forms4.0-cil libmono-system-drawing4.0-cil
  libmono-system-runtime-serialization4.0-cil libmono-system-xml-linq4.0-cil xvfb xauth gcc"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build DrateMex.sln
# The tests lay out /Windows as the device's \Windows folder, as run.sh does.
MONO_IOMAP=all PATH=/Windows:$PATH xvfb-run -a dotnet test DrateMex.sln --no-build
