#!/usr/bin/env bash
# Serves the connectors on http://127.0.0.1:8080 in the foreground (Ctrl-C stops everything):
# nginx in front of fastcgi-mono-server4, which runs the site in web/, with its outside calls sent
# through the stand-in services of stubs/ on 127.0.0.1:3128.
set -e
cd "$(dirname "$0")"
root="$PWD"
if [ ! -f web/bin/DallaFen.dll ] || [ -n "$(find stubs web -name '*.cs*' -newer web/bin/DallaFen.dll)" ]; then
    dotnet build web/DallaFen.csproj
fi
mkdir -p data /tmp/dallafen-nginx
python3 stubs/standin.py 3128 &
until (exec 3<>/dev/tcp/127.0.0.1/3128) 2>/dev/null; do sleep 0.2; done
nginx -p "$root/" -c conf/nginx.conf -g "daemon off;" &
cd web
export http_proxy=http://127.0.0.1:3128 https_proxy=http://127.0.0.1:3128
exec fastcgi-mono-server4 /applications=/:"$root/web" /socket=tcp:127.0.0.1:9000
