#!/usr/bin/env bash
# Starts bkpuloadgdrive here: PostgreSQL with the database bkpuloadgdrive (made from src/schema.sql
# when missing), the Drive stand-in in stubs/GoogleDrive, then the program, built to build/bkpuloadgdrive,
# with stubs/Credential and stubs/drive.config beside it.
set -e
cd "$(dirname "$0")/.."
bash scripts/postgres.sh
if ! runuser -u postgres -- psql -lqt | cut -d'|' -f1 | grep -qw bkpuloadgdrive; then
    runuser -u postgres -- createdb bkpuloadgdrive
    runuser -u postgres -- psql -q -d bkpuloadgdrive -f - < src/schema.sql
fi
dotnet build -v q -o build/GoogleDrive stubs/GoogleDrive
dotnet build -v q -o build/bkpuloadgdrive src
cp -r stubs/Credential stubs/drive.config build/bkpuloadgdrive/
(cd stubs/GoogleDrive && exec dotnet ../../build/GoogleDrive/GoogleDrive.dll --Storage ../../build/drive-storage) &
drive=$!
trap 'kill $drive' EXIT
sleep 3
dotnet build/bkpuloadgdrive/bkpuloadgdrive.dll "Host=127.0.0.1;Username=postgres;Password=postgres;Database=bkpuloadgdrive"
