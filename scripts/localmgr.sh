#!/bin/sh
# Starts the controller program LocalMgr on this machine, inside the project's network namespace:
# builds if needed, seeds the flash folder (default .run/flash) from the shipped configuration
# (009_CalriNoLocalManager/Flash), points the registry value HKLM\Drivers\BuiltIn\FlshDrv\FolderName
# (Mono's registry under MONO_REGISTRY_PATH, default .run/registry) at it and runs LocalMgr.exe with
# MONO_IOMAP=all. It runs until Ctrl-C or a HardwareReset command. Arguments go to LocalMgr.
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
exec ip netns exec "${LEC_NETNS:-lec}" mono "$ROOT/009_CalriNoLocalManager/bin/Debug/net48/LocalMgr.exe" "$@"
