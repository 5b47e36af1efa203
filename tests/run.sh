#!/usr/bin/env bash
# The one test command: installs what the tests need, builds the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."

# libpcap for the capture stand-in (stubs/PcapDotNet, SharpPcap)
if ! ldconfig -p | grep -q 'libpcap\.so\.0\.8'; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq libpcap0.8
fi

dotnet build Library.sln
dotnet test tests/AlviZo.Tests --no-build
