#!/usr/bin/env bash
# Starts the site: Mono's FastCGI server running the ASP.NET web root behind nginx on
# 127.0.0.1:PORT. Usage: ./run.sh PORT [WEBROOT]. Ctrl-C (or TERM) stops both.
set -eu
PORT=${1:?usage: ./run.sh PORT [WEBROOT]}
WEBROOT=$(cd "${2:-$(dirname "$0")/site}" && pwd)
TMP=$(mktemp -d)
export MONO_IOMAP=all
cat > "$TMP/nginx.conf" <<CONF
$([ "$(id -u)" = 0 ] && echo 'user root;')
worker_processes 1;
daemon off;
pid $TMP/nginx.pid;
error_log $TMP/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_max_body_size 50m;
  client_body_temp_path $TMP/body;
  fastcgi_temp_path $TMP/fastcgi;
  proxy_temp_path $TMP/proxy;
  uwsgi_temp_path $TMP/uwsgi;
  scgi_temp_path $TMP/scgi;
  server {
    listen 127.0.0.1:$PORT;
    underscores_in_headers on;
    root $WEBROOT;
    location / {
      fastcgi_split_path_info ^(.+?\.(?:ashx|asmx|aspx))(/.*)\$;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO \$fastcgi_path_info;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass unix:$TMP/fcgi.sock;
    }
  }
}
CONF
fastcgi-mono-server4 --applications=/:"$WEBROOT" --socket=unix --filename="$TMP/fcgi.sock" > "$TMP/fastcgi.log" 2>&1 &
FCGI=$!
nginx -c "$TMP/nginx.conf" &
NGINX=$!
trap 'kill $NGINX $FCGI 2>/dev/null; wait; rm -rf "$TMP"' EXIT INT TERM
echo "Serving $WEBROOT on http://127.0.0.1:$PORT/"
wait
