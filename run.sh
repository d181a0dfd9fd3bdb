#!/usr/bin/env bash
# ./run.sh test   install what is missing, build, run every test on a fresh database, stop again
# ./run.sh start  build and serve the web services on http://127.0.0.1:${PORT:-8080}
# ./run.sh stop   stop what start started
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN="$ROOT/.run"
WEB="$ROOT/SoldeVex.PriveBex.Web.Api.V1"
TESTS="$ROOT/tests/SoldeVex.PriveBex.Tests"
PORT="${PORT:-8080}"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

install_packages() {
  local missing=()
  command -v mono >/dev/null || missing+=(mono-devel)
  command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
  command -v nginx >/dev/null || missing+=(nginx-light)
  command -v mariadbd >/dev/null || missing+=(mariadb-server)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
  fi
}

build() {
  dotnet build "$1" -c Release -v q -nologo
}

db_start() {
  mkdir -p "$RUN/log"
  if [ -S "$RUN/mysql.sock" ] && mariadb-admin --socket="$RUN/mysql.sock" -uroot ping >/dev/null 2>&1; then return 1; fi
  if [ ! -d "$RUN/mysql/mysql" ]; then
    mariadb-install-db --no-defaults --datadir="$RUN/mysql" --user="$(id -un)" >"$RUN/log/mysql-install.log" 2>&1
  fi
  mariadbd --no-defaults --datadir="$RUN/mysql" --socket="$RUN/mysql.sock" --pid-file="$RUN/mysql.pid" \
    --skip-networking --user="$(id -un)" --lower-case-table-names=1 \
    --sql-mode=ANSI_QUOTES,NO_BACKSLASH_ESCAPES,STRICT_TRANS_TABLES,ERROR_FOR_DIVISION_BY_ZERO,NO_ENGINE_SUBSTITUTION \
    --innodb-lock-wait-timeout=10 --log-error="$RUN/log/mysql.log" &
  for _ in $(seq 60); do
    mariadb-admin --socket="$RUN/mysql.sock" -uroot ping >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb --socket="$RUN/mysql.sock" -uroot -e \
    "CREATE USER IF NOT EXISTS 'privebex'@'localhost' IDENTIFIED BY 'privebex'; GRANT ALL ON *.* TO 'privebex'@'localhost';"
}

db_stop() {
  [ -f "$RUN/mysql.pid" ] && kill "$(cat "$RUN/mysql.pid")" 2>/dev/null || true
  for _ in $(seq 30); do [ -f "$RUN/mysql.pid" ] || break; sleep 1; done
}

# db_load NAME [fresh]: creates database NAME from db/*.sql (again, when fresh).
db_load() {
  local sql="mariadb --socket=$RUN/mysql.sock -uroot"
  if [ "${2:-}" = fresh ]; then $sql -e "DROP DATABASE IF EXISTS $1"; fi
  if $sql -e "USE $1" 2>/dev/null; then return; fi
  $sql -e "CREATE DATABASE $1 CHARACTER SET utf8mb4"
  for f in "$ROOT"/db/*.sql; do $sql "$1" <"$f"; done
}

web_start() {
  mkdir -p "$RUN/log" "$RUN/upload" "$RUN/mail" "$RUN/nginx"
  cd "$ROOT"
  nohup fastcgi-mono-server4 --applications=/:"$WEB" --socket=unix:"$RUN/fastcgi.sock" \
    >"$RUN/log/fastcgi.log" 2>&1 &
  echo $! >"$RUN/fastcgi.pid"
  cat >"$RUN/nginx.conf" <<EOF
user $(id -un);
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/log/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $RUN/log/nginx-access.log;
  client_body_temp_path $RUN/nginx/body;
  fastcgi_temp_path $RUN/nginx/fastcgi;
  proxy_temp_path $RUN/nginx/proxy;
  uwsgi_temp_path $RUN/nginx/uwsgi;
  scgi_temp_path $RUN/nginx/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $WEB;
    location / {
      fastcgi_split_path_info ^(.+?\.(?:asmx|svc|aspx|ashx))(/.*)?\$;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO \$fastcgi_path_info;
      fastcgi_read_timeout 300;
      fastcgi_pass unix:$RUN/fastcgi.sock;
    }
  }
}
EOF
  nginx -c "$RUN/nginx.conf" -p "$RUN"
}

web_stop() {
  [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null || true
  [ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
  rm -f "$RUN/fastcgi.pid" "$RUN/fastcgi.sock"
}

case "${1:-}" in
  test)
    install_packages
    build "$TESTS/SoldeVex.PriveBex.Tests.csproj"
    started=0
    db_start && started=1 || true
    db_load privebex_test fresh
    mkdir -p "$RUN/upload" "$RUN/mail"
    status=0
    (cd "$ROOT" && mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      "$TESTS/bin/SoldeVex.PriveBex.Tests.dll" -noshadow -parallel none) || status=$?
    [ $started = 1 ] && db_stop
    exit $status
    ;;
  start)
    install_packages
    build "$WEB/SoldeVex.PriveBex.Web.Api.V1.csproj"
    db_start || true
    db_load privebex
    web_stop
    web_start
    for _ in $(seq 60); do
      curl -sf -o /dev/null "http://127.0.0.1:$PORT/Authentication.asmx" && break
      sleep 1
    done
    echo "serving on http://127.0.0.1:$PORT/"
    ;;
  stop)
    web_stop
    db_stop
    ;;
  *)
    echo "usage: $0 test|start|stop" >&2
    exit 2
    ;;
esac
