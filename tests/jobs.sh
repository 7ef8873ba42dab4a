#!/usr/bin/env bash
# Runs the launcher's jobs as the README starts them: an installed bundle (stubs/install.sh)
# against the update server stand-in (stubs/publish.py) on a free loopback port, under Xvfb.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet build "$repo/ZalreMexLauncher.csproj" -v q -nologo > /dev/null
export XDG_DATA_HOME=$work/data
"$repo/stubs/install.sh" "$work/root" "$port"
"$repo/stubs/publish.py" "$work/release"
python3 -m http.server --bind 127.0.0.1 "$port" --directory "$work/release" > /dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$work"' EXIT
sleep 1
cd "$work/root/current"
(cd "$work" && python3 -c 'import json, uuid, zipfile
z = zipfile.ZipFile("access.zip", "w")
z.writestr("access/player.json", json.dumps({"player_id": str(uuid.uuid4()), "token": "ab" * 32, "address": "play.example:7777"}))
z.writestr("access/player.cert", "certificate")')
passed=0 failed=0
check() { # check NAME EXPECTED-TEXT FILE [ARGUMENTS...]: runs the launcher with ARGUMENTS, then greps FILE
    local name=$1 expected=$2 file=$3
    shift 3
    [ $# -eq 0 ] || xvfb-run -a ./ZalreMexLauncher "$@" || true
    if grep -q "$expected" "$file" 2> /dev/null; then passed=$((passed + 1)); echo "ok: $name"
    else failed=$((failed + 1)); echo "FAILED: $name: $(cat "$file" 2> /dev/null)"; fi
}
check verify-install '"ok":true,"exit":0' "$work/verify.json" --verify-install "$work/verify.json"
check test-import '"imported":true,"profile":"[0-9A-F]\{64\}","certificate":"[0-9A-F]\{64\}"' "$work/import.json" --test-import "$work/access.zip" "$work/import.json"
check test-download-only '"state":"downloaded","version":"1.0.1"' "$work/download.json" --test-download-only "$work/download.json"
check test-update '"state":"applying".*"blockedWhileChildAlive":true' "$work/update.json" --test-update "$work/update.json"
check update-apply-request 'apply --package .*ZalreMexBeta-1.0.1-full.nupkg' "$work/root/update-requests.log"
rm "$work/root/packages/"*.nupkg
check test-background-download '"ok":true.*"blocked":true.*"ready":true' "$work/background.json" --test-background-download "$work/background.json"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
