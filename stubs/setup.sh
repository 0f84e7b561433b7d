#!/usr/bin/env bash
# Sets up the stand-ins on this machine, as root; safe to run again. Installs the Debian packages,
# starts the CUPS scheduler when it is not running and adds the stand-in printers:
#   DS620  - a DNP DS620-like photo printer: printers/DS620.ppd, device dnpusb://DS620 (printers/dnpusb)
#   Office - an ordinary office printer: printers/Office.ppd, device socket://127.0.0.1:9100 (jobs wait)
#   PDF    - a virtual PDF printer (printer-driver-cups-pdf)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DEBIAN_FRONTEND=noninteractive
packages="mono-devel mono-utils libgdiplus gcc cups cups-client cups-bsd printer-driver-cups-pdf xvfb"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    apt-get install -y -qq $packages >/dev/null
fi
install -m 700 "$here/printers/dnpusb" /usr/lib/cups/backend/dnpusb
mkdir -p /var/spool/dnp-standin
# A new roll of media when there is none or it is used up.
read -r remaining _ 2>/dev/null < /var/spool/dnp-standin/media || remaining=0
[ "$remaining" -gt 0 ] || echo "400 6x4" > /var/spool/dnp-standin/media
running() { lpstat -r 2>/dev/null | grep -q "is running"; }
running || cupsd
for _ in $(seq 20); do running && break; sleep 0.5; done
lpstat -p DS620 >/dev/null 2>&1 || lpadmin -p DS620 -E -v dnpusb://DS620 -P "$here/printers/DS620.ppd"
lpstat -p Office >/dev/null 2>&1 || lpadmin -p Office -E -v socket://127.0.0.1:9100 -P "$here/printers/Office.ppd"
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
cupsenable DS620
cupsaccept DS620
