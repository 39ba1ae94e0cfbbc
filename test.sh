#!/bin/bash
# Builds everything, starts the example site (SQL Server stand-in, FastCGI server, nginx),
# runs the tests and stops the site again.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build BlogWiki.Poc.sln -nologo -v q
trap 'bash example/stop.sh' EXIT
bash example/start.sh
dotnet test tests/BlogWiki.Poc.Tests.csproj --no-build -nologo
