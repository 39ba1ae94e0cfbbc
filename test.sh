#!/bin/bash
# Builds everything, starts the example site (SQL Server stand-in, FastCGI server, nginx),
# runs the tests and stops the site again.
set -eo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build BlogWiki.Poc.sln -nologo -v q
trap 'bash example/stop.sh' EXIT
bash example/start.sh
dotnet test tests/BlogWiki.Poc.Tests.csproj --no-build -nologo | tee /tmp/blogwiki-test.log
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' /tmp/blogwiki-test.log
