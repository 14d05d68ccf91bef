#!/usr/bin/env bash
# Builds everything and runs the tests twice: with the web API's stand-in (stubs/ApiServer) running
# on a localhost certificate that is trusted for this run only, then with the stand-in stopped.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ClipFinder.sln

work=$(mktemp -d)
server=
stop_server() {
    if [ -n "$server" ]; then kill "$server" 2>/dev/null || true; wait "$server" 2>/dev/null || true; fi
    server=
}
trap 'stop_server; rm -rf "$work"' EXIT

openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$work/cert.pem" > "$work/trusted.pem"
export SSL_CERT_FILE="$work/trusted.pem"

Kestrel__Certificates__Default__Path="$work/cert.pem" Kestrel__Certificates__Default__KeyPath="$work/key.pem" \
    dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll > "$work/server.log" 2>&1 &
server=$!
for _ in $(seq 60); do
    grep -q "Now listening" "$work/server.log" && break
    kill -0 "$server" 2>/dev/null || { cat "$work/server.log"; exit 1; }
    sleep 0.5
done
dotnet test ClipFinder.sln --no-build --filter "ApiServer!=stopped"

stop_server
dotnet test ClipFinder.sln --no-build --filter "ApiServer=stopped"
