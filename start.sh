#!/usr/bin/env bash
# Starts Azurite (the Azure Blob Storage emulator, from npm) on 127.0.0.1, then the server.
set -euo pipefail
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite-blob ] || npm ci
mkdir -p .azurite
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --location .azurite --skipApiVersionCheck --silent &
azurite=$!
trap 'kill $azurite' EXIT
dotnet run --project src "$@"
