#!/bin/bash
# Stand-in for the release server: Debian's nginx (nginx-light) serves STORE on 127.0.0.1:PORT,
# byte ranges (206 Partial Content) included, in the foreground until it is stopped.
#   sunucu.sh STORE PORT
set -e
store=$(cd "$1" && pwd) port=$2
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
master_process off;
pid $run/nginx.pid;
error_log stderr;
events { worker_connections 64; }
http {
    access_log off;
    default_type application/octet-stream;
    server { listen 127.0.0.1:$port; root $store; }
}
CONF
exec nginx -p "$run" -c "$run/nginx.conf"
