#!/usr/bin/env bash
# Builds the program and runs its tests. Azurite, the Azure Blob Storage emulator, is started
# on 127.0.0.1:10000 for the upload tests and stopped after; the SQL Server stand-in is started
# by the tests themselves.
set -euo pipefail
cd "$(dirname "$0")"

npm ci --no-audit --no-fund --loglevel=error
location=$(mktemp -d)
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$location" --silent --skipApiVersionCheck &
azurite=$!
trap 'kill $azurite; rm -rf "$location"' EXIT

dotnet build ../src/SalesInsightUtilityExe.csproj
dotnet test SalesInsightUtilityExe.Tests
