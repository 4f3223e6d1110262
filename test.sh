#!/usr/bin/env bash
# Builds, starts ./run.sh in the background with an empty data/ folder, runs the tests against it,
# then stops it.
cd "$(dirname "$0")"
dotnet build web/DallaFen.csproj || exit 1
if curl -s -o /dev/null http://127.0.0.1:8080/; then
    echo "Something already serves 127.0.0.1:8080: stop it first." >&2
    exit 1
fi
rm -rf data
setsid ./run.sh > /tmp/dallafen-run.log 2>&1 &
pid=$!
trap 'kill -- -$pid 2>/dev/null' EXIT
for i in $(seq 1 120); do
    curl -sf "http://127.0.0.1:8080/Monday.aspx?query=fields" > /dev/null && break
    sleep 1
done
dotnet test tests/Tests.csproj
