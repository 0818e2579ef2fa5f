#!/usr/bin/env bash
# ./run.sh start: builds and serves the site at http://127.0.0.1:8080/ in the foreground.
# ./run.sh test:  builds, starts the site, runs all tests, stops the site.
set -e
cd "$(dirname "$0")"
root="$PWD"

dotnet build src/WebConnectionModule.csproj -nologo -v q
dotnet build stubs/MyApp/MyApp.csproj -nologo -v q
[ "$1" = test ] && dotnet build tests/WebConnectionModule.Tests.csproj -nologo -v q
mkdir -p deploy/temp run

stop_site() {
    [ -f run/nginx.pid ] && kill "$(cat run/nginx.pid)" 2>/dev/null || true
    [ -n "$fastcgi" ] && kill "$fastcgi" 2>/dev/null || true
    pkill -x MyApp 2>/dev/null || true
    wait 2>/dev/null || true
}
trap stop_site EXIT

MONO_IOMAP=all MONO_MANAGED_WATCHER=1 fastcgi-mono-server4 /applications=/:"$root/web/" /socket=tcp:127.0.0.1:9000 > run/fastcgi.log 2>&1 &
fastcgi=$!

case "$1" in
start)
    echo "Serving http://127.0.0.1:8080/ (Ctrl+C stops)"
    nginx -p "$root/" -c stubs/nginx.conf
    ;;
test)
    nginx -p "$root/" -c stubs/nginx.conf &
    for i in $(seq 1 60); do
        curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/ModuleTest.wc | grep -q 200 && break
        sleep 1
    done
    dotnet test tests/WebConnectionModule.Tests.csproj -nologo --no-build
    ;;
*)
    echo "usage: ./run.sh start|test"; exit 2
    ;;
esac
