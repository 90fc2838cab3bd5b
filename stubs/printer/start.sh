#!/usr/bin/env bash
# Stand-in printers: two raw CUPS queues, Cupom and Balcao, whose socket devices on 127.0.0.1 are small listeners that
# append each job's bytes to $PRINTER_OUT/<queue>.bin, as a network ESC/POS printer on port 9100 takes its jobs.
# Run as root: it starts cupsd where it isn't running.
set -eu
out=${PRINTER_OUT:-/tmp/peltevo-printers}
mkdir -p "$out"
pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.1; done
for queue in Cupom:9100 Balcao:9101; do
  name=${queue%%:*}
  port=${queue##*:}
  if ! pgrep -f "TCP-LISTEN:$port," >/dev/null; then
    setsid socat -u "TCP-LISTEN:$port,bind=127.0.0.1,reuseaddr,fork" "OPEN:$out/$name.bin,creat,append" >/dev/null 2>&1 < /dev/null &
  fi
  lpadmin -p "$name" -E -v "socket://127.0.0.1:$port" -m raw 2>/dev/null
done
