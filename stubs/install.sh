#!/bin/bash
# Stand-in for Velopack's installer, not the installer: it lays out an installed launcher in ROOT
# from the build output, as Velopack's Windows locator expects it (current/, sq.version,
# Update.exe, packages/), with the game and updater stand-ins and a test-mode launcher.json
# that points at the update server stand-in on 127.0.0.1:PORT.
# Usage: stubs/install.sh ROOT [PORT] [BUILD_OUTPUT]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(mkdir -p "$1" && cd "$1" && pwd)
port=${2:-8765}
out=${3:-$stubs/../bin/Debug/net48}
version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$stubs/../ZalreMexLauncher.csproj")
current=$root/current
mkdir -p "$current/game/engine" "$current/game/godot" "$root/packages"

# Velopack's startup hook calls shell32's SetCurrentProcessExplicitAppUserModelID once installed.
config=$(mktemp)
sed 's:</configuration>:<dllmap dll="shell32.dll"><dllentry dll="libc.so.6" name="SetCurrentProcessExplicitAppUserModelID" target="sync"/></dllmap>\n</configuration>:' /etc/mono/config > "$config"
mkbundle --simple --deps -L "$out" -L /usr/lib/mono/4.5 -L /usr/lib/mono/4.5/Facades \
    --config "$config" --machine-config /etc/mono/4.5/machine.config \
    -o "$current/ZalreMexLauncher" "$out/ZalreMexLauncher.exe" > /dev/null
rm -f "$config"

cp "$stubs/godot-engine.sh" "$current/game/engine/godot.windows.editor.x86_64.exe"
: > "$current/game/godot/beta_entry.gd"
cp "$stubs/update-exe.sh" "$root/Update.exe"

python3 - "$current" "$version" "$port" "$stubs/update-signing-key.pem" <<'PY'
import hashlib, json, os, subprocess, sys
current, version, port, key = sys.argv[1:]
public = subprocess.run(["openssl", "rsa", "-in", key, "-pubout"], capture_output=True, check=True, text=True).stdout
def write(name, text):
    with open(os.path.join(current, name), "w") as file:
        file.write(text)
write("launcher.json", json.dumps({"AppId": "ZalreMexBeta", "Channel": "beta",
    "UpdateUrl": f"http://127.0.0.1:{port}/", "PublicKeyPem": public, "TestMode": True}, indent=2))
write("sq.version", '<?xml version="1.0" encoding="utf-8"?>\n<package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">\n'
    f'  <metadata>\n    <id>ZalreMexBeta</id>\n    <version>{version}</version>\n    <channel>beta</channel>\n  </metadata>\n</package>\n')
files = {}
for folder, _, names in os.walk(os.path.join(current, "game")):
    for name in names:
        path = os.path.join(folder, name)
        with open(path, "rb") as file:
            files[os.path.relpath(path, current)] = hashlib.sha256(file.read()).hexdigest().upper()
write("install-manifest.json", json.dumps({"Files": files}, indent=2))
PY
echo "installed $version in $root"
