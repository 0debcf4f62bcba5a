#!/bin/bash
# Builds afresh the three databases (ISC_USER/ISC_PASSWORD from tools/setup.sh): plati-bo (BO stand-in, sample data,
# Install/update.sql), the AvizFixture (the same) and the UpdateFixture (BO stand-in only).
cd "$(dirname "$0")/.." && set -e
dir=/var/lib/plati; mkdir -p $dir; chown firebird:firebird $dir
grep -q '^plati-bo *=' /etc/firebird/3.0/databases.conf || echo "plati-bo = $dir/plati-bo.fdb" >>/etc/firebird/3.0/databases.conf
sql() { isql-fb -b -q -ch UTF8 "$@"; }
# The fixture names keep a space: Mono drops the backslashes of an unquoted isql argument, and a space makes it quoted.
for db in plati-bo "$dir/test data\\Tests\\AvizFixture.fdb" "$dir/test data\\Tests\\UpdateFixture.fdb"; do
 echo 'DROP DATABASE;' | sql "localhost:$db" 2>/dev/null || true
 echo "CREATE DATABASE 'localhost:$db' DEFAULT CHARACTER SET UTF8;" | sql
 sql -i stubs/bo.sql "localhost:$db"
 [[ $db == *UpdateFixture* ]] && continue
 # The installer: Install/update.sql applied once, the way the program applies it (AUTODDL OFF, then COMMIT).
 printf 'SET AUTODDL OFF;\n%s\nCOMMIT;\n' "$(cat Install/update.sql)" | sql "localhost:$db"
 sql -i stubs/sample.sql "localhost:$db"
done
