#!/bin/bash
# Stand-in for a console miner: prints its speed every second on standard output, a line on
# standard error at start, and ends on Ctrl+C (SIGINT) with a message and exit code 130.
# Usage: miner.sh SPEED UNIT [LINES] - e.g. "miner.sh 512.3 k 10" prints "512.3 kH/s" ten times
# and then ends by itself with exit code 0. It waits with bash's read on a pipe that stays empty,
# so it starts no process while it runs (a sleep process would trip a runningapplication watcher).
speed=${1:-1}
unit=${2:-M}
lines=${3:-0}
trap 'echo "Ctrl+C received, miner stopped."; exit 130' INT
echo "Miner started at ${speed} ${unit}H/s" >&2
exec 3<> <(:)
count=0
while [ "$lines" -eq 0 ] || [ "$count" -lt "$lines" ]; do
    read -r -t 1 -u 3
    count=$((count + 1))
    echo "Share accepted, speed ${speed} ${unit}H/s"
done
echo "Done after ${count} lines."
