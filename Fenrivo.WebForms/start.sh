#!/usr/bin/env bash
# Builds the web front end, then serves it with Debian's fastcgi-mono-server4 behind nginx.
#   bash Fenrivo.WebForms/start.sh [--port 8080] [--site DIR] [--no-build]
# --site serves a copy of the site (its bin/, pages and WebForms.config) from another folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=8080
site=$here
build=1
while [ $# -gt 0 ]; do
    case "$1" in
        --port) port=$2; shift 2 ;;
        --site) site=$(cd "$2" && pwd); shift 2 ;;
        --no-build) build=0; shift ;;
        *) echo "unknown option $1" >&2; exit 2 ;;
    esac
done
if [ $build = 1 ]; then
    dotnet build "$here/Fenrivo.WebForms.csproj" -nologo -v q
fi
run=$(mktemp -d)
cleanup() { kill $(jobs -p) 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$run"; }
trap cleanup EXIT INT TERM
cat > "$run/nginx.conf" <<CONF
daemon off;
user $(id -un);
pid $run/nginx.pid;
error_log $run/error.log;
worker_processes 1;
events { worker_connections 64; }
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    client_max_body_size 100m;
    fastcgi_read_timeout 300s;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location ~* ^/(app_data|bin)/ { return 404; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_index Default.aspx;
            fastcgi_pass unix:$run/fastcgi.sock;
        }
    }
}
CONF
export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$site" /socket=unix /filename="$run/fastcgi.sock" /printlog=false &
echo "web front end: http://127.0.0.1:$port/ (site $site)"
nginx -c "$run/nginx.conf" &
wait -n
