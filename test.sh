#!/usr/bin/env bash
# The one test command, run as root. Builds outside, then runs the tests inside a fresh network
# namespace that has only its loopback (and a route sending 169.254.0.0/16 there), beside snmpd
# serving stubs/snmpd.conf. No test traffic leaves the namespace.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests

ns="aphandler-test-$$"
snmpd_pid=""
cleanup() {
    if [ -n "$snmpd_pid" ]; then
        kill "$snmpd_pid" 2>/dev/null || true
        wait "$snmpd_pid" 2>/dev/null || true
    fi
    ip netns del "$ns"
}
ip netns add "$ns"
trap cleanup EXIT
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip route add 169.254.0.0/16 dev lo

ip netns exec "$ns" snmpd -f -C -c stubs/snmpd.conf -Lf /dev/null &
snmpd_pid=$!
# wait until snmpd listens on 127.0.0.1:161
for _ in $(seq 50); do
    ip netns exec "$ns" grep -q '0100007F:00A1 ' /proc/net/udp && break
    sleep 0.1
done

ip netns exec "$ns" dotnet test tests --no-build
