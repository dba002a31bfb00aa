#!/usr/bin/env bash
# Builds everything, then starts the stand-in TCA server (127.0.0.1:7563) and the HTTP tunnel:
# TcaHttp in Mono's FastCGI server (127.0.0.1:9009) behind nginx (http://127.0.0.1:8088/tca.ashx).
#   bash run.sh start   keeps them running until Ctrl-C
#   bash run.sh test    runs the tests against them, then stops them
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in start|test) ;; *) echo "usage: bash run.sh start|test" >&2; exit 2;; esac

dotnet build com.Evvavio.TCA.slnx -nologo -v q

work=$(mktemp -d)
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$work"; }
trap stop EXIT
trap 'exit 130' INT TERM

mono stubs/TcaServer/bin/Debug/net48/TcaServer.exe 7563 & pids+=($!)

mkdir -p "$work/app/bin" "$work/nginx"
cp web.config "$work/app/"
cp bin/Debug/net48/com.Evvavio.TCA.dll "$work/app/bin/"
fastcgi-mono-server4 /applications=/:"$work/app" /socket=tcp:127.0.0.1:9009 > "$work/fastcgi.log" 2>&1 & pids+=($!)
cat > "$work/nginx/nginx.conf" <<EOF
daemon off;
pid $work/nginx/nginx.pid;
error_log $work/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $work/nginx;
  server {
    listen 127.0.0.1:8088;
    root $work/app;
    location / {
      fastcgi_pass 127.0.0.1:9009;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
nginx -c "$work/nginx/nginx.conf" & pids+=($!)

# The tunnel is up once a POST gets an answer from TcaHttp (too few fields: status 500); the first takes a few seconds.
for i in $(seq 60); do
  code=$(curl -s -o /dev/null -w '%{http_code}' -d '' http://127.0.0.1:8088/tca.ashx || true)
  [ "$code" = 500 ] && break
  [ "$i" = 60 ] && { echo "the tunnel did not start" >&2; cat "$work/fastcgi.log" >&2; exit 1; }
  sleep 1
done
echo "stand-in TCA server on 127.0.0.1:7563, tunnel on http://127.0.0.1:8088/tca.ashx"

if [ "$1" = test ]; then
  dotnet test tests/com.Evvavio.TCA.Tests --no-build
else
  echo "Ctrl-C stops them."
  wait
fi
