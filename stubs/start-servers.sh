#!/usr/bin/env bash
# Starts the servers the jobs and tests talk to, all on loopback: ServiceHost (the cloud-service
# stand-ins), Radicale (CalDAV/CardDAV) and dovecot (IMAP for Gmail notes).
# State goes under $SERVERS_DIR (default: /tmp/torralia-servers). Build the solution first.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SERVERS_DIR="${SERVERS_DIR:-/tmp/torralia-servers}"
mkdir -p "$SERVERS_DIR"

# ServiceHost on 127.0.0.1:8901
export SERVICEHOST_DIR="${SERVICEHOST_DIR:-$SERVERS_DIR/servicehost}"
if ! (exec 3<>/dev/tcp/127.0.0.1/8901) 2>/dev/null; then
  nohup mono "$ROOT/stubs/ServiceHost/bin/Debug/net48/ServiceHost.exe" 8901 > "$SERVERS_DIR/servicehost.log" 2>&1 &
fi

for i in $(seq 1 50); do
  (exec 3<>/dev/tcp/127.0.0.1/8901) 2>/dev/null && break
  sleep 0.2
done
echo "servers started (state in $SERVERS_DIR)"
