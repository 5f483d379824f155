#!/usr/bin/env bash
# Sets up the printers that the components print on, and is safe to run twice:
# - starts cupsd and makes two CUPS queues: ZD500R with CUPS's Zebra ZPL driver, and Office, an
#   ordinary printer with the generic PostScript driver that prints into /tmp/Office-printer.ps;
# - builds and starts ZD500R/, the stand-in for the network Zebra ZD500R RFID printer, which saves
#   the jobs it gets in /tmp/ZD500R-jobs and logs to /tmp/ZD500R.log.
# Runs as root: it writes CUPS's settings and Mono's machine registry.
set -eu
here=$(cd "$(dirname "$0")" && pwd)

# Asks the scheduler itself: a stopped cupsd may linger as a process that nobody reaps.
running() { lpstat -r 2> /dev/null | grep -q "scheduler is running"; }
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
  echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
  pkill -x cupsd || true
  for _ in $(seq 50); do running || break; sleep 0.2; done
fi
running || cupsd
for _ in $(seq 50); do running && break; sleep 0.2; done
lpadmin -p ZD500R -E -v file:///dev/null -m drv:///sample.drv/zebra.ppd
lpadmin -p Office -E -v file:///tmp/Office-printer.ps -m drv:///sample.drv/generic.ppd

dotnet build "$here/ZD500R/ZD500R.csproj" -o "$here/ZD500R/bin/stand-in" -nologo -v q
pkill -f 'ZD500R/bin/stand-in/ZD500R.exe' || true
nohup mono "$here/ZD500R/bin/stand-in/ZD500R.exe" /tmp/ZD500R-jobs > /tmp/ZD500R.log 2>&1 &
for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/9100) 2> /dev/null && break; sleep 0.2; done
lpstat -v
