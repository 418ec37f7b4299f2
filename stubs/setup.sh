#!/bin/bash
# Stands in for the Windows installer's bundled PostgreSQL: installs Mono and Debian's
# PostgreSQL 15, makes the `japanese` locale and builds the stand-in extensions.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
pg_config=/usr/lib/postgresql/15/bin/pg_config
pkgs=(mono-complete postgresql-15 postgresql-server-dev-15 locales make gcc openssl)

missing=()
for p in "${pkgs[@]}"; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'install ok installed' || missing+=("$p")
done
if ((${#missing[@]})); then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

if ! locale -a | grep -qx japanese; then
    # -c: ja_JP's source gives harmless warnings that would otherwise fail the command
    localedef -c -i ja_JP -f UTF-8 japanese
    locale -a | grep -qx japanese
fi

for ext in pgroonga pg_bigm; do
    make -s -C "$here/$ext" PG_CONFIG="$pg_config" install
done
