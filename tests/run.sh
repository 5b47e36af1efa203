#!/usr/bin/env bash
# The one test command: installs what the tests need, builds the solution, lays the private wire
# between the library and the plant (stubs/Plant/wire.sh) and runs every test on the library's
# side of it. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."

# libpcap for the capture stand-in and the plant (SharpPcap); iproute2 for the wire
if ! ldconfig -p | grep -q 'libpcap\.so\.0\.8' || ! command -v ip >/dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq libpcap0.8 iproute2
fi

dotnet build Library.sln

source stubs/Plant/wire.sh
trap wire_down EXIT
wire_up
export PLANT_DLL="$PWD/stubs/Plant/bin/Debug/net10.0/Plant.dll"
ip netns exec "$LIB_NETNS" dotnet test tests/AlviZo.Tests --no-build
