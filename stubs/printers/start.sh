#!/usr/bin/env bash
# Starts the printers' stand-in: one snmpsimd per folder here (its public.snmprec answers SNMP
# v1/v2c for community "public"), in name order on 127.0.0.2:161, 127.0.0.3:161, ...
# Needs root (port 161) and Debian's snmpsim. stop.sh stops the processes started here.
cd "$(dirname "$0")"
pids=/tmp/agent-printers.pid
n=2
for dir in */; do
    snmpsimd --data-dir="$PWD/$dir" --agent-udpv4-endpoint=127.0.0.$n:161 \
        --process-user=nobody --process-group=nogroup \
        --cache-dir=/tmp/agent-printers-cache-$n --logging-method=null &
    echo $! >> $pids
    # Wait (at most 30 s) until it listens: /proc/net/udp names 127.0.0.n:161 as 0n00007F:00A1.
    for try in $(seq 1 300); do
        grep -q "$(printf '%02X00007F:00A1' $n)" /proc/net/udp && break
        sleep 0.1
    done
    n=$((n + 1))
done
sleep 1
