#!/usr/bin/env bash
# Stand-in for Playwright's own Chromium download ("playwright install chromium"), which cannot be
# had here: it lays Debian's chromium where Playwright looks for that download, in the folder RG
# points PLAYWRIGHT_BROWSERS_PATH at, under the revisions the build output's browsers.json names.
# Afterwards RG.BrowsersInstalled() is true and RG.InstallBrowsers() downloads nothing.
# Usage: stubs/playwright-chromium.sh BUILD_OUTPUT_DIR   (the folder that holds .playwright/)
set -euo pipefail
out=${1:?usage: $0 BUILD_OUTPUT_DIR}
json="$out/.playwright/package/browsers.json"
chrome=${CHROMIUM:-/usr/lib/chromium/chromium}
browsers="$HOME/.local/share/WelbeTor/playwright/browsers"
[ -x "$chrome" ] || { echo "$chrome not found: install Debian's chromium" >&2; exit 1; }

case "$(uname -m)" in
  aarch64|arm64) platform=linux-arm64 ;;
  *) platform=linux64 ;;
esac

revision() {
  python3 -c 'import json, sys
print(next(b["revision"] for b in json.load(open(sys.argv[1]))["browsers"] if b["name"] == sys.argv[2]))' "$json" "$1"
}

# install NAME FOLDER BINARY: one browser of browsers.json, as Playwright lays out its download.
install() {
  local dir="$browsers/$2-$(revision "$1")"
  mkdir -p "$dir/$3-$platform"
  ln -sfn "$chrome" "$dir/$3-$platform/$3"
  touch "$dir/INSTALLATION_COMPLETE"
  echo "$dir"
}

install chromium chromium chrome
install chromium-headless-shell chromium_headless_shell chrome-headless-shell
