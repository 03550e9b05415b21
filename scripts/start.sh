#!/usr/bin/env bash
# Starts bkpuloadgdrive here: PostgreSQL with the database bkpuloadgdrive, the Drive stand-in in
# stubs/GoogleDrive, then the program, built to build/bkpuloadgdrive with stubs/Credential and
# stubs/drive.config beside it.
set -e
cd "$(dirname "$0")/.."
bash scripts/postgres.sh
dotnet build -v q -o build/GoogleDrive stubs/GoogleDrive
dotnet build -v q -o build/bkpuloadgdrive src
cp -r stubs/Credential stubs/drive.config build/bkpuloadgdrive/
(cd stubs/GoogleDrive && exec dotnet ../../build/GoogleDrive/GoogleDrive.dll --Storage ../../build/drive-storage) &
drive=$!
trap 'kill $drive' EXIT
until (echo > /dev/tcp/127.0.0.1/8765) 2>/dev/null; do sleep 0.5; done
dotnet build/bkpuloadgdrive/bkpuloadgdrive.dll "Host=127.0.0.1;Username=postgres;Password=postgres;Database=bkpuloadgdrive"
