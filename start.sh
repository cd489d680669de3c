#!/usr/bin/env bash
# Starts BulkUploader against the SQL Server stand-in: builds both, starts the stand-in on port 1433
# with sql/BulkUploader.sql, waits until it listens, then runs the program from this folder, which
# FileFolderPath (input/) is relative to. The stand-in stops when the program ends.
set -e
cd "$(dirname "$0")"
dotnet build -v q -nologo -clp:ErrorsOnly src/BulkUploader.csproj
dotnet build -v q -nologo -clp:ErrorsOnly stubs/SqlServer/SqlServer.csproj
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 sql/BulkUploader.sql &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do sleep 0.2; done
dotnet src/bin/Debug/net10.0/BulkUploader.dll
