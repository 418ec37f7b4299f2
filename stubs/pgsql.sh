#!/bin/bash
# Stands in for the PostgreSQL binaries bundled with the Windows installer: lays out
# <install-dir>/pgsql/bin with wrappers around Debian's PostgreSQL 15 tools.
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: $0 <install-dir>" >&2; exit 2; }
bin="$1/pgsql/bin"
mkdir -p "$bin" "$1/pgsql/lib"
: > "$1/pgsql/lib/pgevent.dll"

# Plain wrappers: arguments pass unchanged (psql's SQL text holds backslashes).
for name in psql.exe createdb pg_dump.exe pg_restore.exe; do
    tool="${name%.exe}"
    cat > "$bin/$name" <<WRAP
#!/bin/bash
# Stands in for PostgreSQL's $name: runs Debian's $tool.
exec /usr/lib/postgresql/15/bin/$tool "\$@"
WRAP
    chmod 755 "$bin/$name"
done

# initdb and pg_ctl refuse root: as root they run as postgres, which is first given the
# data folder and log file. Windows-style '\' in their arguments become '/'.
for name in initdb.exe pg_ctl.exe; do
    tool="${name%.exe}"
    { cat <<WRAP
#!/bin/bash
# Stands in for PostgreSQL's $name: runs Debian's $tool, as postgres when run as root.
tool=/usr/lib/postgresql/15/bin/$tool
WRAP
    cat <<'WRAP'
args=()
for a; do args+=("${a//\\//}"); done
if [ "$(id -u)" -ne 0 ]; then exec "$tool" "${args[@]}"; fi

data="" log=""
n=${#args[@]}
for ((i = 0; i < n; i++)); do
    a="${args[i]}" next="${args[i+1]:-}"
    case "$a" in
        -D|--pgdata) [ -n "$next" ] && { args[i+1]="$(realpath -m -- "$next")"; data="${args[i+1]}"; } ;;
        -D*) args[i]="-D$(realpath -m -- "${a#-D}")"; data="${args[i]#-D}" ;;
        --pgdata=*) args[i]="--pgdata=$(realpath -m -- "${a#*=}")"; data="${args[i]#*=}" ;;
        -l|--log) [ "${tool##*/}" = pg_ctl ] && [ -n "$next" ] && { args[i+1]="$(realpath -m -- "$next")"; log="${args[i+1]}"; } ;;
        -l*) [ "${tool##*/}" = pg_ctl ] && { args[i]="-l$(realpath -m -- "${a#-l}")"; log="${args[i]#-l}"; } ;;
        --log=*) args[i]="--log=$(realpath -m -- "${a#*=}")"; log="${args[i]#*=}" ;;
    esac
done
if [ -z "$data" ] && [ -n "${PGDATA:-}" ]; then data="$(realpath -m -- "$PGDATA")"; export PGDATA="$data"; fi
if [ -n "$data" ]; then
    [ "${tool##*/}" = initdb ] && mkdir -p "$data"
    [ -e "$data" ] && chown -R postgres: "$data"
fi
if [ -n "$log" ]; then
    mkdir -p "$(dirname "$log")"
    touch "$log" && chown postgres: "$log"
fi
cd /
exec runuser -u postgres -- "$tool" "${args[@]}"
WRAP
    } > "$bin/$name"
    chmod 755 "$bin/$name"
done
