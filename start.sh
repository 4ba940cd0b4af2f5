#!/usr/bin/env bash
# Builds src/ and serves it on http://127.0.0.1:8080 (nginx in front of Mono's FastCGI server) until it is stopped.
set -eu
cd "$(dirname "$0")"
dotnet build src/MovieMvc.csproj
mkdir -p logs
fastcgi-mono-server4 /applications=/:src /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c nginx.conf &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap 'exit 143' INT TERM
wait -n
