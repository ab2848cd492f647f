#!/usr/bin/env bash
# Stand-in for a GPS receiver on a serial port, for the example's serial mode: a socat pseudo-terminal pair whose
# program end is PORT. It prints what the program sends, and writes NMEA-FILE's lines to it once a second for
# SECONDS seconds (default 30), then ends with the pair.
# usage: stubs/gps-receiver.sh PORT NMEA-FILE [SECONDS]
set -eu
port=$1 nmea=$2 seconds=${3:-30}
dir=$(mktemp -d)
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$dir/gps" &
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$dir"' EXIT
while [ ! -e "$dir/gps" ]; do sleep 0.1; done
exec 3<>"$dir/gps"
cat <&3 &
for ((i = 0; i < seconds; i++)); do
  while IFS= read -r line; do printf '%s\r\n' "$line" >&3; done < "$nmea"
  sleep 1
done
