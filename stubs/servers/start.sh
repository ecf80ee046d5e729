#!/usr/bin/env bash
# Starts the server stand-ins (servers.py: mail, AI screen, review gateway, feedback endpoint,
# and the site/update stand-ins beside it) on 127.0.0.1 and writes the mail.cfg that points
# ResSync at them.
#
#   start.sh DIR     start them (if not running) and write DIR/mail.cfg
#   start.sh stop    stop them
# FEEDBACK_SERVER=1 adds feedback_url (the /feedback endpoint) to that mail.cfg.
# The TLS certificate is made once and trusted for Mono with `cert-sync --user` (this HOME).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${RESSYNC_STANDIN_DIR:-${TMPDIR:-/tmp}/ressync-standin-$(id -u)}
export SMTP_PORT=${SMTP_PORT:-18025} POP3_PORT=${POP3_PORT:-18995} HTTP_PORT=${HTTP_PORT:-18080}
export MAIL_USER=${MAIL_USER:-box@example.com} MAIL_PASS=${MAIL_PASS:-secret} AI_KEY=${AI_KEY:-standin-key}
mkdir -p "$state"

if [ "${1:-}" = stop ]; then
  [ -f "$state/servers.pid" ] && kill "$(cat "$state/servers.pid")" 2>/dev/null || true
  rm -f "$state/servers.pid"
  exit 0
fi
dir=${1:?usage: start.sh DIR | stop}

certs="$state/certs"
if [ ! -f "$certs/server.pem" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ResSync stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -keyout "$certs/ca.key" -out "$certs/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$certs/ext.cnf"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.pem" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 3650 -extfile "$certs/ext.cnf" -out "$certs/server.pem" 2>/dev/null
fi
cert-sync --quiet --user "$certs/ca.pem" >/dev/null 2>&1 || cert-sync --user "$certs/ca.pem" >/dev/null

if ! { [ -f "$state/servers.pid" ] && kill -0 "$(cat "$state/servers.pid")" 2>/dev/null; }; then
  export UPDATE_FILE=${UPDATE_FILE:-$dir/ResSync.exe}
  extras=()
  for f in "$here"/../site/*.py "$here"/../update/*.py; do [ -f "$f" ] && extras+=("$f"); done
  nohup /usr/bin/python3 "$here/servers.py" "$state/spool" "$certs/server.pem" "$certs/server.key" "${extras[@]}" \
    > "$state/servers.log" 2>&1 &
  echo $! > "$state/servers.pid"
  for _ in $(seq 1 100); do grep -q ready "$state/servers.log" 2>/dev/null && break; sleep 0.1; done
  grep -q ready "$state/servers.log" || { cat "$state/servers.log" >&2; exit 1; }
fi

mkdir -p "$dir"
cat > "$dir/mail.cfg" <<CFG
# Written by stubs/servers/start.sh: every server is a local stand-in.
host=localhost
port=$SMTP_PORT
user=$MAIL_USER
pass=$MAIL_PASS
to=author@example.com
archive_to=archive@example.com
pop_host=localhost
pop_port=$POP3_PORT
ai_url=http://127.0.0.1:$HTTP_PORT/ai/chat/completions
ai_key=$AI_KEY
CFG
for f in "$here"/../site/mail.cfg "$here"/../update/mail.cfg; do
  [ -f "$f" ] && sed "s/{HTTP_PORT}/$HTTP_PORT/g" "$f" >> "$dir/mail.cfg"
done
if [ -n "${FEEDBACK_SERVER:-}" ]; then echo "feedback_url=http://127.0.0.1:$HTTP_PORT/feedback" >> "$dir/mail.cfg"; fi
echo "spool=$state/spool"
