#!/bin/sh
# GALTEREN V2 on Linux: ./run.sh test  builds and runs every test; ./run.sh start  starts the
# UI-test build under Xvfb with the stand-ins from stubs/; ./run.sh engine CMD runs the engine
# directly. Installs what a clean machine lacks.
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)

need() {
    if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null
    fi
    [ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10 >/dev/null
    # Stand-ins: pwsh behind the powershell.exe shim, reg and schtasks on PATH.
    export PATH="$ROOT/.tools:$ROOT/stubs/windows:$PATH"
    # Sound device stand-in: beeps play into ALSA's null device.
    export ALSA_CONFIG_PATH="$ROOT/stubs/sound/asound.conf"
    # Trial.cs names the shim with backslashes; Mono looks for a file of that very name.
    ln -sf WindowsPowerShell/v1.0/powershell.exe 'stubs/powershell/WindowsPowerShell\v1.0\powershell.exe'
}

case "$1" in
test)
    need
    dotnet build tests/GALTEREN_V2.Tests/GALTEREN_V2.Tests.csproj -nologo -v q   # builds the program too
    runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
    cd stubs/powershell
    xvfb-run -a mono "$runner" "$ROOT/out/tests/GALTEREN_V2.Tests.dll" -parallel none -noshadow
    ;;
start|engine)
    cmd=$1; shift
    need
    dotnet build src/GALTEREN_V2.csproj -nologo -v q
    export GALTEREN_WINSTATE="${GALTEREN_WINSTATE:-$ROOT/out/winstate.json}"
    if [ "$cmd" = engine ]; then
        # The engine run directly, behind the gate, on the UI-test build's data folder.
        export GALTEREN_DIR="${XDG_DATA_HOME:-$HOME/.local/share}/GALTEREN_UITEST"
        exec pwsh -NoLogo -NoProfile -File out/uitest/engine.ps1 -Cmd "$@"
    fi
    export GALTEREN_API=http://127.0.0.1:${API_PORT:-8790} GALTEREN_GATE=1 GALTEREN_WV2_PORT=${PAGE_PORT:-8791}
    python3 stubs/server/server.py "${API_PORT:-8790}" stubs/server/data.json out/server-state.json &
    trap 'kill $! 2>/dev/null' EXIT
    cd stubs/powershell
    xvfb-run -a mono "$ROOT/out/uitest/GALTEREN_V2_UITEST.exe" "$@"
    ;;
*) echo "usage: ./run.sh test | start [SWITCH...] | engine CMD [ARG...]"; exit 2 ;;
esac
