#!/bin/bash
# Stand-in network for the network check: namespace netcheck is the client, whose default
# gateway and DNS server are namespace netcheck-gw (10.77.0.1). Nothing leaves the two
# namespaces; names resolve from /etc/netns/netcheck/hosts, others fail at the stand-in server.
# Usage: stubs/netns.sh   (as root; makes both anew)
set -e
C=netcheck G=netcheck-gw
ip netns del $C 2>/dev/null || true
ip netns del $G 2>/dev/null || true
ip netns add $C
ip netns add $G
ip link add veth-c netns $C type veth peer name veth-g netns $G
ip -n $C addr add 10.77.0.2/24 dev veth-c
ip -n $G addr add 10.77.0.1/24 dev veth-g
for n in $C $G; do ip -n $n link set lo up; done
ip -n $C link set veth-c up
ip -n $G link set veth-g up
ip -n $C route add default via 10.77.0.1
mkdir -p /etc/netns/$C
echo "nameserver 10.77.0.1" > /etc/netns/$C/resolv.conf
printf '127.0.0.1\tlocalhost\n10.77.0.1\tserver.netcheck.test\n' > /etc/netns/$C/hosts
