#!/usr/bin/env bash
# Builds every project of the solution and runs all tests. Installs the Debian packages the tests
# need when they are missing, lays Debian's chromium where Playwright looks for its browser
# (stubs/playwright-chromium.sh) and runs the tests under a virtual X display (the GTK test).
set -euo pipefail
cd "$(dirname "$0")"

packages="chromium libgtk-4-1 libwebkitgtk-6.0-4 xvfb xauth"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y $missing
fi

# WebKit's sandbox cannot start as root.
[ "$(id -u)" = 0 ] && export WEBKIT_DISABLE_SANDBOX_THIS_IS_DANGEROUS=1

dotnet build Welbetor.slnx
stubs/playwright-chromium.sh Welbetor.Linux/bin/Debug/net10.0
xvfb-run -a dotnet test Welbetor.slnx --no-build
