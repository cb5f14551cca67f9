#!/usr/bin/env bash
# Builds the stand-in for the Access data source (accessshim.c) and writes the
# unixODBC files for DSN OrilinkWinDB into build/; point ODBCSYSINI at that folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
drivers=/usr/lib/$(gcc -print-multiarch)/odbc
mkdir -p "$here/build"
gcc -shared -fPIC -o "$here/build/libaccessshim.so" "$here/accessshim.c" \
    -Wl,--no-as-needed "$drivers/libsqlite3odbc.so" -Wl,-rpath,"$drivers" -ldl
cat > "$here/build/odbcinst.ini" <<INI
[AccessShim]
Description=Access SQL on SQLite
Driver=$here/build/libaccessshim.so
INI
cat > "$here/build/odbc.ini" <<INI
[OrilinkWinDB]
Driver=AccessShim
Database=$here/build/OrilinkWinDB.sqlite
INI
