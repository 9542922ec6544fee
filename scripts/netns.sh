#!/bin/sh
# Makes the project's network namespace (name: $LEC_NETNS, default "lec"): loopback up with
# multicast on and the multicast route on lo, so TCP and multicast never leave this machine.
# Does nothing when the namespace already exists.
NS=${LEC_NETNS:-lec}
if ip netns list | grep -q "^$NS\( \|$\)"; then
    exit 0
fi
set -e
ip netns add "$NS"
ip netns exec "$NS" ip link set lo up
ip netns exec "$NS" ip link set lo multicast on
ip netns exec "$NS" ip route add 224.0.0.0/4 dev lo
