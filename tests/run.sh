#!/usr/bin/env bash
# Builds and runs all tests under Xvfb. The certificate store, the app folder and the registry
# live in a temporary folder, so the user's own are left alone; the update check stays off.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/digiSignProcess.Tests -nologo -v q
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir "$tmp/tmp"
export XDG_CONFIG_HOME="$tmp/config" XDG_DATA_HOME="$tmp/data" TMPDIR="$tmp/tmp"
export SELLANEX_DIGISIGN_AUTO_UPDATE=false SELLANEX_DIGISIGN_API_KEY=test-key
SELLANEX_TEST_SERIAL=$(bash stubs/usb-token-cert.sh "Cong ty Thu nghiem" 0101234567)
export SELLANEX_TEST_SERIAL
xvfb-run -a dotnet test tests/digiSignProcess.Tests --no-build -nologo "$@"
