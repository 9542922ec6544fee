#!/bin/sh
# Starts the configuration editor (LecConfigEditor, 003) beside a controller: builds it if needed,
# makes the project's network namespace ($LEC_NETNS, default "lec"), starts LocalMgr in it unless
# a controller already serves there, then runs the editor in the same namespace under Xvfb (or on
# $DISPLAY when set). The editor's output (its console log) goes to this terminal.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
NS=${LEC_NETNS:-lec}
BIN=$ROOT/003_LecConfigEditor/bin/Debug/net48
EXE=$BIN/LecConfigEditor.exe

# Build when the program is missing or any source it is built from is newer.
if [ ! -f "$EXE" ] || [ -n "$(find 001_CalriNoCommonLib 002_CalriNoLECBroadcast 003_LecConfigEditor \
        006_LecMonitor 008_CalriNoLECSession stubs -newer "$EXE" \( -name '*.cs' -o -name '*.c' \
        -o -name '*.csproj' -o -name '*.config' -o -name '*.resx' -o -name '*.xml' \) \
        -not -path '*/bin/*' -not -path '*/obj/*' | head -n 1)" ]; then
    dotnet build 003_LecConfigEditor/LecConfigEditor.csproj
fi

LEC_NETNS=$NS scripts/netns.sh
mkdir -p .run
export LEC_NETNS=$NS
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$ROOT/.run/registry}

# ECUtils.GetLocalIPAddress reads the adapters under this Windows TCP/IP key. The namespace's only
# adapter gets no fixed address (0.0.0.0), so the editor listens for advertisements on any address.
KEY=$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services/tcpip/parameters/interfaces/lo
mkdir -p "$KEY"
cat > "$KEY/values.xml" <<'XML'
<values>
<value name="IPAddress" type="string-array"><string>0.0.0.0</string></value>
</values>
XML

# A controller serves the editor on its stream port (Admin DataChannel Port, 12200).
controller_running() {
    ip netns exec "$NS" ss -Hltn 'sport = :12200' | grep -q .
}
if ! controller_running; then
    # LocalMgr runs on in the background after the editor ends (its output: .run/localmgr.log).
    scripts/localmgr.sh > .run/localmgr.log 2>&1 &
    i=0
    while ! controller_running && [ $i -lt 60 ]; do sleep 1; i=$((i + 1)); done
    controller_running || echo "editor.sh: no controller serves in namespace $NS" >&2
fi

# The editor listens on the multicast group and port the controller advertises on: the
# BroadcastChannel of its Admin configuration ($LEC_ADMIN_CONFIG; by default the copy in the flash
# folder scripts/localmgr.sh runs LocalMgr on, else the shipped one).
ADMIN=${LEC_ADMIN_CONFIG:-${LEC_FLASH:-$ROOT/.run/flash}/LEC/Config/AdminConfig.xml}
[ -f "$ADMIN" ] || ADMIN=$ROOT/009_CalriNoLocalManager/Flash/LEC/Config/AdminConfig.xml
if [ -f "$ADMIN" ]; then
    CHANNEL=$(sed -n '/<BroadcastChannel>/,/<\/BroadcastChannel>/p' "$ADMIN")
    ADDRESS=$(echo "$CHANNEL" | sed -n 's:.*<Address>\(.*\)</Address>.*:\1:p')
    PORT=$(echo "$CHANNEL" | sed -n 's:.*<Port>\(.*\)</Port>.*:\1:p')
    [ -n "$ADDRESS" ] && sed -i "s|key=\"BroadcastAddress\" value=\"[^\"]*\"|key=\"BroadcastAddress\" value=\"$ADDRESS\"|" "$EXE.config"
    [ -n "$PORT" ] && sed -i "s|key=\"BroadcastPort\" value=\"[^\"]*\"|key=\"BroadcastPort\" value=\"$PORT\"|" "$EXE.config"
fi

# The editor reads its format files from its start folder.
cd "$BIN"
if [ -n "$DISPLAY" ]; then
    exec ip netns exec "$NS" mono LecConfigEditor.exe "$@"
fi
exec ip netns exec "$NS" xvfb-run -a -s "-screen 0 1024x768x24" mono LecConfigEditor.exe "$@"
