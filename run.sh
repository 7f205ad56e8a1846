#!/bin/sh
# GALTEREN V2 on Linux: ./run.sh test  builds and runs every test; ./run.sh start  starts the
# UI-test build under Xvfb with the stand-ins from stubs/. Installs what a clean machine lacks.
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)

need() {
    if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null
    fi
    [ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10 >/dev/null
    dotnet build src/GALTEREN_V2.csproj -nologo -v q
    # Stand-ins: pwsh behind the powershell.exe shim, reg and schtasks on PATH.
    export PATH="$ROOT/.tools:$ROOT/stubs/windows:$PATH"
    export DOTNET_ROOT="${DOTNET_ROOT:-$(dirname "$(readlink -f "$(command -v dotnet)")")}"
    # Trial.cs names the shim with backslashes; Mono looks for a file of that very name.
    ln -sf WindowsPowerShell/v1.0/powershell.exe 'stubs/powershell/WindowsPowerShell\v1.0\powershell.exe'
}

case "$1" in
test)
    need
    dotnet build tests/GALTEREN_V2.Tests/GALTEREN_V2.Tests.csproj -nologo -v q
    runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
    cd stubs/powershell
    xvfb-run -a mono "$runner" "$ROOT/out/tests/GALTEREN_V2.Tests.dll" -parallel none -noshadow
    ;;
start)
    shift
    need
    export GALTEREN_WINSTATE="${GALTEREN_WINSTATE:-$ROOT/out/winstate.json}"
    export GALTEREN_API=http://127.0.0.1:${API_PORT:-8790} GALTEREN_GATE=1 GALTEREN_WV2_PORT=${PAGE_PORT:-8791}
    python3 stubs/server/server.py "${API_PORT:-8790}" stubs/server/data.json &
    trap 'kill $! 2>/dev/null' EXIT
    cd stubs/powershell
    xvfb-run -a mono "$ROOT/out/uitest/GALTEREN_V2_UITEST.exe" "$@"
    ;;
*) echo "usage: ./run.sh test | start"; exit 2 ;;
esac
