#!/usr/bin/env bash
# Builds everything, starts the two stand-ins on 127.0.0.1 (Azurite for blob storage on port
# 10000, stubs/LightningApi for the web service on port 5080), runs the tests against them, stops
# both, and exits with the test run's code.
set -euo pipefail
cd "$(dirname "$0")"

(cd stubs && npm ci --no-audit --no-fund --loglevel=error)
dotnet build Lightning.slnx

blobs=$(mktemp -d)
stubs/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$blobs" \
  --skipApiVersionCheck --loose --silent &
azurite=$!
dotnet stubs/LightningApi/bin/Debug/net10.0/LightningApi.dll --contentRoot "$PWD/stubs/LightningApi" \
  --urls http://127.0.0.1:5080 &
api=$!
trap 'kill $azurite $api 2>/dev/null || true; wait $azurite $api 2>/dev/null || true; rm -rf "$blobs"' EXIT

answering() { curl -s -o /dev/null http://127.0.0.1:10000/ && curl -s -o /dev/null http://127.0.0.1:5080/; }
for _ in $(seq 60); do answering && break; sleep 1; done
answering || { echo "The stand-ins did not answer on 127.0.0.1:10000 and :5080" >&2; exit 1; }

set +e
LIGHTNING_API_URL=http://127.0.0.1:5080 dotnet test Lightning.slnx --no-build
exit $?
