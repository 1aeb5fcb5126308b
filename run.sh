#!/usr/bin/env bash
# The project's commands (Debian 12):
#   ./run.sh test                  install what is missing, build everything, run the tests
#   ./run.sh start [V8 options]    the v7 sample, the v8 stand-in on 127.0.0.1:5199 and the wizard,
#                                  opened through the launcher (on Xvfb when there is no display)
#   ./run.sh build                 install what is missing and build
# V8 options go to the v8 stand-in: --hosted, --tfa CODE, --password PW, --lcr.
set -euo pipefail
cd "$(dirname "$0")"
DOTNET_CLI_TELEMETRY_OPTOUT=1; export DOTNET_CLI_TELEMETRY_OPTOUT

install() {
    local packages="mono-devel mono-runtime libmono-system-windows-forms4.0-cil xvfb firebird3.0-server-core libfbclient2 firebird3.0-utils"
    if ! dpkg -s $packages >/dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
    fi
    # Embedded Firebird loads fbembed: Debian's client library serves.
    local client
    client=$(find /usr/lib -name libfbclient.so.2 | head -n 1)
    ln -sf libfbclient.so.2 "$(dirname "$client")/libfbembed.so"
    if ! command -v dotnet >/dev/null; then
        echo "dotnet (the .NET SDK) is missing: these machines come with it; install it, then run this again." >&2
        exit 1
    fi
}

build() {
    install
    dotnet build AyaNovaMove.slnx -nologo -v q
}

display() {
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:99
        pgrep -x Xvfb >/dev/null || { Xvfb :99 -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 & sleep 1; }
    fi
}

case "${1:-}" in
    build)
        build
        ;;
    test)
        build
        display
        dotnet test tests/AyaNovaMove.Tests/AyaNovaMove.Tests.csproj --no-build -nologo
        ;;
    start)
        shift
        build
        display
        mkdir -p .run
        mono stubs/V7Sample/bin/Debug/net48/V7Sample.exe .run/v7 >/dev/null
        mono stubs/V8Server/bin/Debug/net48/V8Server.exe 5199 "$@" &
        server=$!
        trap 'kill $server 2>/dev/null' EXIT
        sleep 1
        echo "AyaNova 8 stand-in: http://127.0.0.1:5199 (login superuser). AyaNova 7 sample: $PWD/.run/v7"
        mono src/AyaNovaMoveLauncher/bin/Debug/net48/AyaNovaMove.exe --window "$PWD/.run/v7"
        # The launcher returns once the window is up; the stand-in stays until the window closes.
        sleep 3
        while pgrep -f "AyaNovaMove/program/.*/AyaNovaMove.exe" >/dev/null; do sleep 1; done
        ;;
    *)
        sed -n '2,7p' "$0"
        exit 2
        ;;
esac
