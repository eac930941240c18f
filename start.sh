#!/usr/bin/env bash
# Builds, then serves http://127.0.0.1:8080/AppData/WebForm.aspx (nginx in front of
# fastcgi-mono-server4) against the platform's API stand-in in stubs/, until Ctrl-C.
# With a command after it (bash start.sh dotnet test), runs that command against the running
# site instead, stops all that it started and exits with the command's status.
# STUB_SECRET=... starts the stand-in with another secret than Web.config's.
set -eu
cd "$(dirname "$0")"
site=$PWD/WebApplication
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$site/Web.config"; }
export WX_API_URL=http://127.0.0.1:9100 WX_APP_ID=$(setting AppId) WX_APP_SECRET=$(setting AppSecret)
dotnet build --nologo -v q
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 130' INT TERM
cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:8080;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
dotnet stubs/bin/Debug/net10.0/WXApiStub.dll 9100 "$WX_APP_ID" "${STUB_SECRET:-$WX_APP_SECRET}" &
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 &
nginx -p "$run" -c "$run/nginx.conf" -g 'daemon off;' &
for port in 9100 9000 8080; do
  for _ in $(seq 60); do (: </dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 1; done
done
if [ $# -gt 0 ]; then "$@"; else echo "Serving http://127.0.0.1:8080/AppData/WebForm.aspx (Ctrl-C stops)"; wait; fi
