#!/usr/bin/env bash
# Builds everything, fills Mono's registry with the content types (stubs/MimeRegistry) and runs all tests under Mono (headless, through Xvfb).
set -e
cd "$(dirname "$0")"
dotnet build QUANEVIK.sln
mono stubs/MimeRegistry/bin/Debug/net48/MimeRegistry.exe
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/QUANEVIK.Tests/bin/Debug/net48/QUANEVIK.Tests.dll "$@"
