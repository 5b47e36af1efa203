#!/usr/bin/env bash
# The one test command: installs what the tests need, builds the solution, lays the private wire
# between the library and the plant (stubs/Plant/wire.sh) and runs every test on the library's
# side of it. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."

# What the wire and the plant need, and gcc for the kernel32 stand-in
source stubs/Plant/wire.sh
extra=()
command -v gcc >/dev/null || extra=(gcc libc6-dev)
wire_packages "${extra[@]}"

dotnet build Library.sln

# PcapService checks for the capture assemblies at AppContext.BaseDirectory + @"\PcapDotNet.X.dll"
# and loads them through kernel32: the assemblies under those names, and the kernel32 stand-in
# where .NET's probing for "kernel32" and "kernel32.dll" finds it.
out=tests/AlviZo.Tests/bin/Debug/net10.0
for part in Base Core Packets; do cp "$out/PcapDotNet.$part.dll" "$out/\\PcapDotNet.$part.dll"; done
gcc -shared -fPIC -O2 -o "$out/libkernel32.so" stubs/kernel32/kernel32.c
cp "$out/libkernel32.so" "$out/kernel32.dll.so"

trap wire_down EXIT
wire_up
export PLANT_DLL="$PWD/stubs/Plant/bin/Debug/net10.0/Plant.dll"
ip netns exec "$LIB_NETNS" dotnet test tests/AlviZo.Tests --no-build "$@"
