#!/bin/sh
# Starts the controller program LocalMgr on this machine, inside the project's network namespace:
# builds if needed, seeds the flash folder (default .run/flash) from the shipped configuration
# (009_CalriNoLocalManager/Flash), points the registry value HKLM\Drivers\BuiltIn\FlshDrv\FolderName
# (Mono's registry under MONO_REGISTRY_PATH, default .run/registry) at it and runs LocalMgr.exe with
# MONO_IOMAP=all. It runs until Ctrl-C or a HardwareReset command. Arguments go to LocalMgr.
# With LEC_PENDANT=1 it first makes a pty pair (socat) for the QTERM-J10 pendant: COM1: (mapped in
# LocalMgr.exe.config to ../pendant from the flash folder, i.e. .run/pendant) is one end, the
# terminal's side is the other end, .run/pendant-term; without it COM1: has no device.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
dotnet build LEC.slnx -v q -nologo > .run-build.log 2>&1 || { cat .run-build.log; exit 1; }
rm -f .run-build.log
scripts/netns.sh
FLASH=${LEC_FLASH:-$ROOT/.run/flash}
if [ ! -d "$FLASH/LEC" ]; then
    mkdir -p "$FLASH"
    cp -r 009_CalriNoLocalManager/Flash/LEC "$FLASH/"
fi
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$ROOT/.run/registry}
KEY=$MONO_REGISTRY_PATH/LocalMachine/drivers/builtin/flshdrv
mkdir -p "$KEY"
printf '<values>\n<value name="FolderName"\ntype="string">%s</value>\n</values>\n' "${FLASH#/}" > "$KEY/values.xml"
export MONO_IOMAP=all
# Every BaseThread worker holds a thread-pool thread for as long as it runs; Mono would add
# pool threads slowly beyond its minimum (threads per CPU), delaying accepts and event delivery.
export MONO_THREADS_PER_CPU=${MONO_THREADS_PER_CPU:-50}
cd "$FLASH"
if [ -n "$LEC_PENDANT" ]; then
    PENDANT=$(dirname "$FLASH")/pendant
    rm -f "$PENDANT" "$PENDANT-term"
    socat pty,raw,echo=0,link="$PENDANT" pty,raw,echo=0,link="$PENDANT-term" &
    SOCAT=$!
    trap 'kill $SOCAT 2>/dev/null' EXIT
    trap 'exit 130' INT TERM
    while [ ! -e "$PENDANT-term" ]; do sleep 0.1; done
    echo "pendant terminal: $PENDANT-term"
    ip netns exec "${LEC_NETNS:-lec}" mono "$ROOT/009_CalriNoLocalManager/bin/Debug/net48/LocalMgr.exe" "$@"
    exit $?
fi
exec ip netns exec "${LEC_NETNS:-lec}" mono "$ROOT/009_CalriNoLocalManager/bin/Debug/net48/LocalMgr.exe" "$@"
