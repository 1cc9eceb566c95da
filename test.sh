#!/usr/bin/env bash
# Builds everything and runs the tests under Mono and Xvfb, installing them from Debian's packages when missing (as root).
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-services4.0-cil libgdiplus xvfb xauth"
if ! dpkg -s $packages > /dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
dotnet build tests
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -parallel none
