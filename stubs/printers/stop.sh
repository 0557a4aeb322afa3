#!/usr/bin/env bash
# Stops the snmpsimd processes that start.sh started.
pids=/tmp/agent-printers.pid
[ -f $pids ] && kill $(cat $pids) 2>/dev/null
rm -f $pids
exit 0
