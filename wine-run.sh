#!/usr/bin/env bash
# Publishes a project self-contained for Windows into build/ and runs its .exe under Wine, in a
# private prefix inside build/ made on first use. Usage: ./wine-run.sh PROJECT-FOLDER [ARGS...]
set -e
root=$(cd "$(dirname "$0")" && pwd)
project=$1
shift
case $(uname -m) in
  aarch64) rid=win-arm64 ;;
  *) rid=win-x64 ;;
esac
name=$(basename "$(ls "$root/$project"/*.csproj)" .csproj)
out=$root/build/$project
dotnet publish "$root/$project" -c Release -r $rid --self-contained -o "$out" -nologo -v quiet -clp:ErrorsOnly

# winemenubuilder off: it would write menu entries into the home folder. .NET's W^X double
# mapping off: under Wine the finalizer of a dynamic method crashes the runtime with it.
export WINEPREFIX=$root/build/wineprefix WINEDEBUG=-all WINEDLLOVERRIDES=winemenubuilder.exe=d
export DOTNET_EnableWriteXorExecute=0
if [ ! -d "$WINEPREFIX" ]; then
  # No Mono or Gecko: the .exe brings its own runtime.
  WINEDLLOVERRIDES="$WINEDLLOVERRIDES;mscoree,mshtml=" timeout 300 wine wineboot -i
  wineserver -w
  # Wine links Desktop and the other profile folders to the home folder; make them real
  # folders, as on Windows, so the prefix never touches the home folder.
  find "$WINEPREFIX/drive_c/users" -maxdepth 2 -type l | while read -r link; do
    rm "$link" && mkdir "$link"
  done
fi
# Under Wine 8 a failed assertion can leave .NET's next exception dispatch stalled: the run then
# ends at this timeout with status 124, after the first [FAIL] it printed.
status=0
timeout 300 wine "$out/$name.exe" "$@" || status=$?
wineserver -w
exit $status
