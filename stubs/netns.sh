#!/usr/bin/env bash
# Stand-in network for the device stand-ins: two network namespaces joined by a veth pair,
# "<prefix>-pc" for this computer (eth0, 192.168.50.1/24) and "<prefix>-dev" for the devices
# (eth0 without an address; stubs/device.py adds one interface per device on it). The prefix is
# $SOLTERIA_NS, "solteria" by default. Nothing here touches the machine's own interfaces.
#   stubs/netns.sh up     creates both namespaces (removing old ones of the same prefix first)
#   stubs/netns.sh down   removes them
set -e
prefix=${SOLTERIA_NS:-solteria}
pc=$prefix-pc
dev=$prefix-dev

down()
{
    ip netns del "$pc" 2>/dev/null || true
    ip netns del "$dev" 2>/dev/null || true
}

case "$1" in
    up)
        down
        ip netns add "$pc"
        ip netns add "$dev"
        ip -n "$pc" link add eth0 type veth peer name eth0 netns "$dev"
        ip -n "$pc" link set lo up
        ip -n "$dev" link set lo up
        ip -n "$pc" addr add 192.168.50.1/24 dev eth0
        ip -n "$pc" link set eth0 up
        ip -n "$dev" link set eth0 up
        ;;
    down)
        down
        ;;
    *)
        echo "usage: $0 up|down" >&2
        exit 2
        ;;
esac
