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

# Radicale (Debian python3-radicale) on 127.0.0.1:80: user alice/secret, collections
# /alice/calendar/ (events), /alice/tasks/ (to-dos), /alice/contacts/ (address book)
RADICALE_DIR="$SERVERS_DIR/radicale"
for c in calendar:'{"tag": "VCALENDAR", "C:supported-calendar-component-set": "VEVENT"}' \
         tasks:'{"tag": "VCALENDAR", "C:supported-calendar-component-set": "VTODO"}' contacts:'{"tag": "VADDRESSBOOK"}'; do
  mkdir -p "$RADICALE_DIR/collections/collection-root/alice/${c%%:*}"
  [ -f "$RADICALE_DIR/collections/collection-root/alice/${c%%:*}/.Radicale.props" ] || echo "${c#*:}" > "$RADICALE_DIR/collections/collection-root/alice/${c%%:*}/.Radicale.props"
done
echo "alice:secret" > "$RADICALE_DIR/users"
printf '[server]\nhosts = 127.0.0.1:80\n[auth]\ntype = htpasswd\nhtpasswd_filename = %s/users\nhtpasswd_encryption = plain\n[storage]\nfilesystem_folder = %s/collections\n[rights]\ntype = owner_only\n[web]\ntype = none\n' "$RADICALE_DIR" "$RADICALE_DIR" > "$RADICALE_DIR/config"
if ! (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null; then
  nohup /usr/bin/python3 -m radicale --config "$RADICALE_DIR/config" > "$SERVERS_DIR/radicale.log" 2>&1 &
fi

# dovecot (Debian dovecot-imapd) on 127.0.0.1:143, plain login, no TLS: user alice@example.com/secret,
# Maildir with the folder Notes (Gmail notes). Mail is owned by the dovecot user.
DOVECOT_DIR="$SERVERS_DIR/dovecot"
mkdir -p "$DOVECOT_DIR/run" "$DOVECOT_DIR/mail/alice@example.com/Maildir/.Notes/"{cur,new,tmp}
echo "alice@example.com:{PLAIN}secret" > "$DOVECOT_DIR/users"
chown -R dovecot:dovecot "$DOVECOT_DIR/mail"
printf 'protocols = imap\nlisten = 127.0.0.1\nbase_dir = %s/run\nstate_dir = %s/run\nlog_path = %s/dovecot.log\nssl = no\ndisable_plaintext_auth = no\nfirst_valid_uid = 1\nmail_location = maildir:~/Maildir\nnamespace inbox {\n  inbox = yes\n}\npassdb {\n  driver = passwd-file\n  args = %s/users\n}\nuserdb {\n  driver = static\n  args = uid=dovecot gid=dovecot home=%s/mail/%%u\n}\n' \
  "$DOVECOT_DIR" "$DOVECOT_DIR" "$DOVECOT_DIR" "$DOVECOT_DIR" "$DOVECOT_DIR" > "$DOVECOT_DIR/dovecot.conf"
if ! (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null; then
  /usr/sbin/dovecot -c "$DOVECOT_DIR/dovecot.conf"
fi

for port in 8901 80 143; do
  for i in $(seq 1 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.2
  done
done
echo "servers started (state in $SERVERS_DIR)"
