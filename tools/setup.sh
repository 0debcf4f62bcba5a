#!/bin/bash
# Installs what Plati needs on Debian (once), starts Firebird and CUPS with cups-pdf as the default printer,
# and exports PLATI_ISQL, ISC_USER and ISC_PASSWORD. Source it: . tools/setup.sh
need=""
for p in mono-complete xvfb firebird3.0-server firebird3.0-utils cups printer-driver-cups-pdf xdg-utils mupdf; do dpkg -s $p >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need || return 1 2>/dev/null || exit 1; fi
service firebird3.0 start >/dev/null
pgrep -x cupsd >/dev/null || cupsd
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
. /etc/firebird/3.0/SYSDBA.password
export ISC_USER ISC_PASSWORD PLATI_ISQL=/usr/bin/isql-fb
