#!/usr/bin/env bash
# The project's test hosts, a stand-in for a LAN: runs COMMAND in a new private network
# namespace, so no packet leaves this machine. This host is 192.0.2.1 on v0, the default
# route; its peer, in a namespace of its own, is 192.0.2.2 with MAC 02:00:00:00:00:02;
# 192.0.2.9 -> 00:1a:2b:3c:4d:5e is a permanent ARP entry with no host behind it.
# Usage: bash tests/testnet.sh COMMAND...
set -e
exec unshare -n -m bash -ec '
ip link set lo up
ip link add v0 type veth peer name v1
ip addr add 192.0.2.1/24 dev v0
ip link set v0 up
ip route add default dev v0
mkdir -p /run/netns
mount -t tmpfs tmpfs /run/netns
ip netns add peer
ip link set v1 netns peer
ip -n peer link set v1 address 02:00:00:00:00:02
ip -n peer addr add 192.0.2.2/24 dev v1
ip -n peer link set v1 up
ip neigh add 192.0.2.9 lladdr 00:1a:2b:3c:4d:5e dev v0 nud permanent
exec "$@"' testnet "$@"
