#!/usr/bin/env bash
# The private wire between the library and the plant (the module stand-in): two network
# namespaces joined by a veth pair. The library's side has lo and one adapter with an address
# (plus a second address for the VPN path); the plant's side has its end up, with no address.
# Source this file for the settings and wire_up / wire_down; each setting may be given in the
# environment.
LIB_NETNS=${LIB_NETNS:-alvizo-lib}
PLANT_NETNS=${PLANT_NETNS:-alvizo-plant}
LIB_IFACE=${LIB_IFACE:-lib0}
PLANT_IFACE=${PLANT_IFACE:-plant0}
LIB_ADDR=${LIB_ADDR:-10.88.0.1/24}
VPN_ADDR=${VPN_ADDR:-10.88.1.1/24}
export LIB_NETNS PLANT_NETNS LIB_IFACE PLANT_IFACE LIB_ADDR VPN_ADDR

wire_sysctls() {
	local ns=$1
	ip netns exec "$ns" sysctl -qw net.ipv6.conf.all.disable_ipv6=1 net.ipv6.conf.default.disable_ipv6=1 2>/dev/null || true
	ip netns exec "$ns" sysctl -qw net.ipv4.conf.all.rp_filter=0 net.ipv4.conf.default.rp_filter=0
}

wire_down() {
	local ns
	for ns in "$LIB_NETNS" "$PLANT_NETNS"; do
		if ip netns list | grep -qw "$ns"; then
			ip netns pids "$ns" | xargs -r kill -9 2>/dev/null || true
			ip netns del "$ns"
		fi
	done
}

# Installs what the wire and the plant need (iproute2; libpcap for SharpPcap) and any packages
# named, when missing.
wire_packages() {
	local packages=("$@")
	command -v ip >/dev/null || packages+=(iproute2)
	ldconfig -p | grep -q 'libpcap\.so\.0\.8' || packages+=(libpcap0.8)
	if [ ${#packages[@]} -gt 0 ]; then
		apt-get update -qq
		DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${packages[@]}"
	fi
}

wire_up() {
	wire_down
	ip netns add "$LIB_NETNS"
	ip netns add "$PLANT_NETNS"
	wire_sysctls "$LIB_NETNS"
	wire_sysctls "$PLANT_NETNS"
	ip link add "$LIB_IFACE" netns "$LIB_NETNS" type veth peer name "$PLANT_IFACE" netns "$PLANT_NETNS"
	ip -n "$LIB_NETNS" link set lo up
	ip -n "$LIB_NETNS" addr add "$LIB_ADDR" dev "$LIB_IFACE"
	ip -n "$LIB_NETNS" addr add "$VPN_ADDR" dev "$LIB_IFACE"
	ip netns exec "$LIB_NETNS" sysctl -qw "net.ipv4.conf.$LIB_IFACE.rp_filter=0"
	ip -n "$LIB_NETNS" link set "$LIB_IFACE" up
	ip -n "$PLANT_NETNS" link set "$PLANT_IFACE" up
}
