#!/usr/bin/env bash
# Installs what is missing (Mono, libgdiplus, Xvfb; tests/mail.sh adds the mail servers), starts
# Xvfb on :99 and the mail servers, builds the solution and runs the tests. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=""
for p in mono-devel libgdiplus xvfb; do dpkg -s $p >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
if ! { [ -f /tmp/.X99-lock ] && kill -0 $(cat /tmp/.X99-lock) 2>/dev/null; }; then
    rm -f /tmp/.X99-lock /tmp/.X11-unix/X99
    (Xvfb :99 -screen 0 1280x1024x24 -noreset </dev/null >/dev/null 2>&1 &)
    for i in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.2; done
fi
export DISPLAY=:99
bash tests/mail.sh
dotnet build Enterprise.sln -nologo -v q
dotnet test tests/Tests.csproj --no-build -nologo 2>&1 | tee /tmp/enterprise-tests.log
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/tests: \2 passed, \1 failed/p' /tmp/enterprise-tests.log
