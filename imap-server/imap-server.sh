#!/usr/bin/env bash
# Starts or stops the project's own Dovecot IMAP server on 127.0.0.1 (port 10143 unless
# IMAP_TEST_PORT says otherwise), with the users in imap-server/users and its maildirs, logs and
# sockets under imap-server/run/.
#   imap-server.sh start   starts it, unless it already runs
#   imap-server.sh stop    stops it
set -euo pipefail
dir=$(cd "$(dirname "$0")" && pwd)
run="$dir/run"
port=${IMAP_TEST_PORT:-10143}
# As root the mail processes run as Debian's dovecot user; otherwise as the user who starts it.
user=$(id -un) group=$(id -gn)
[ "$user" = root ] && user=dovecot group=dovecot

case "${1:-}" in
start)
    if [ -f "$run/base/master.pid" ] && kill -0 "$(cat "$run/base/master.pid")" 2>/dev/null; then
        exit 0
    fi
    mkdir -p "$run/base" "$run/state" "$run/mail"
    sed -e "s|@RUN@|$run|g" -e "s|@DIR@|$dir|g" -e "s|@USER@|$user|g" -e "s|@GROUP@|$group|g" \
        -e "s|@PORT@|$port|g" \
        "$dir/dovecot.conf" > "$run/dovecot.conf"
    [ "$(id -u)" = 0 ] && chown -R "$user:" "$run/mail"
    /usr/sbin/dovecot -c "$run/dovecot.conf"
    # Waits until the port answers.
    for _ in $(seq 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
        sleep 0.1
    done
    echo "Dovecot did not answer on port $port; see $run/dovecot.log" >&2
    exit 1
    ;;
stop)
    [ -f "$run/dovecot.conf" ] && /usr/sbin/dovecot -c "$run/dovecot.conf" stop 2>/dev/null || true
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
