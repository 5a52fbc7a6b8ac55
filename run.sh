#!/usr/bin/env bash
# run.sh test:  builds, starts the local XMPP server (prosody) and runs the tests.
# run.sh start: builds, starts prosody and the configuration service stand-in, then runs the
#               service under mono-service in the foreground; Ctrl-C stops all three.
set -euo pipefail
cd "$(dirname "$0")"
pids=""
trap 'kill $pids 2>/dev/null || true' EXIT

start_prosody() {
    mkdir -p stubs/prosody-data
    # prosody's certificate for localhost, trusted by Mono for this user; a subject of its own keeps
    # Mono from taking an older one of this user's for its issuer
    if [ ! -f stubs/prosody-data/localhost.crt ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/OU=$(date +%s%N)" -addext subjectAltName=DNS:localhost \
            -keyout stubs/prosody-data/localhost.key -out stubs/prosody-data/localhost.crt 2>/dev/null
    fi
    cert-sync --quiet --user stubs/prosody-data/localhost.crt
    prosody --config stubs/prosody.cfg.lua > stubs/prosody-data/prosody.log 2>&1 &
    pids="$pids $!"
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/5222) 2>/dev/null && return
        sleep 0.2
    done
    echo "prosody did not start; see stubs/prosody-data/prosody.log" >&2
    exit 1
}

case "${1:-}" in
    test)
        start_prosody
        for user in mapp-user u-settings u-login u-login-late u-send u-recv1 u-recv2 u-recv3 u-retry; do
            prosodyctl --config stubs/prosody.cfg.lua register "$user" localhost secret
        done
        dotnet test tests
        ;;
    start)
        dotnet build src
        dotnet build stubs/ConfigService
        start_prosody
        bin=src/bin/Debug/net48
        url=$(sed -n 's/.*key="APIBaseUrl" value="\([^"]*\)".*/\1/p' "$bin/SameSeriesVoucherProcessor.exe.config")
        mono stubs/ConfigService/bin/Debug/net48/ConfigService.exe "$url" &
        pids="$pids $!"
        mono-service --debug -l:/tmp/SameSeriesVoucherProcessor.lock -d:"$bin" "$PWD/$bin/SameSeriesVoucherProcessor.exe" &
        service=$!
        trap 'kill -TERM $service' INT TERM
        wait $service || wait $service
        ;;
    *)
        echo "usage: $0 test|start" >&2
        exit 2
        ;;
esac
