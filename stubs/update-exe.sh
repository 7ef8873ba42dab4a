#!/bin/sh
# Stand-in for Velopack's native updater (<root>/Update.exe), not the updater: it applies nothing.
# It appends the request it got to update-requests.log beside itself and exits 0.
echo "$*" >> "$(dirname "$0")/update-requests.log"
exit 0
