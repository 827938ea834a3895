#!/usr/bin/env bash
# Starts the tests' mail servers on 127.0.0.1: Dovecot (IMAP 10143 STARTTLS, 10993 TLS; LMTP 10024;
# auth 10025) and Postfix (submission 10587 STARTTLS, 10465 TLS), installing them first where missing.
# Test users: the lines of ./users, password "pw-<name>", domain brivotor.test. Nothing leaves the machine.
# Servers already answering are left running as they are.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/brivotor-test-servers
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! command -v dovecot >/dev/null || ! command -v postfix >/dev/null || [ ! -x /usr/lib/dovecot/lmtp ]; then
  $sudo apt-get update -qq </dev/null >/dev/null 2>&1
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd dovecot-lmtpd postfix openssl </dev/null >/dev/null 2>&1
fi

if ! answers 10993; then
  $sudo rm -rf "$run"
  $sudo mkdir -p "$run/mail"
  $sudo openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
  $sudo cp "$here/users" "$run/users"
  sed "s|@RUN@|$run|g" "$here/dovecot.conf" | $sudo tee "$run/dovecot.conf" >/dev/null
  $sudo chown -R mail:mail "$run/mail"
  $sudo dovecot -c "$run/dovecot.conf" </dev/null >/dev/null 2>&1
fi

if ! answers 10587; then
  $sudo postfix stop >/dev/null 2>&1 || true
  sed "s|@RUN@|$run|g" "$here/postfix-main.cf" | $sudo tee /etc/postfix/main.cf >/dev/null
  $sudo cp "$here/postfix-master.cf" /etc/postfix/master.cf
  $sudo postfix start </dev/null >/dev/null 2>&1
fi

for port in 10143 10993 10587 10465; do
  for _ in $(seq 50); do answers "$port" && break; sleep 0.2; done
  answers "$port" || { echo "mail server on port $port did not start" >&2; exit 1; }
done
