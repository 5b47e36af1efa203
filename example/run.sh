#!/usr/bin/env bash
# Runs the example against the plant (the module stand-in) with the modules of example/plant.json,
# on the private wire of stubs/Plant/wire.sh. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."

source stubs/Plant/wire.sh
wire_packages
dotnet build -v q stubs/Plant/Plant.csproj
dotnet build -v q example/Example.csproj

trap wire_down EXIT
wire_up
log=$(mktemp)
ip netns exec "$PLANT_NETNS" dotnet stubs/Plant/bin/Debug/net10.0/Plant.dll "$PLANT_IFACE" example/plant.json > "$log" &
for _ in $(seq 200); do grep -q '^ready' "$log" && break; sleep 0.1; done
ip netns exec "$LIB_NETNS" dotnet example/bin/Debug/net10.0/Example.dll
