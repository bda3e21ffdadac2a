#!/usr/bin/env bash
# Builds the library, its tests and the example, starts a memcached on 127.0.0.1:11311 (the port that
# tests/Raldatro.Framework.Tests/App.config names) when none answers there, and runs every test under mono.
set -euo pipefail
cd "$(dirname "$0")"
port=11311
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
  memcached -d -u "$(id -un)" -l 127.0.0.1 -p $port
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
fi
dotnet build tests/Raldatro.Framework.Tests -nologo -v q
dotnet build example -nologo -v q
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Raldatro.Framework.Tests/bin/Debug/net48/Raldatro.Framework.Tests.dll
