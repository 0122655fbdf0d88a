#!/usr/bin/env bash
# Part of the SIM800L stand-in (stubs/sim800l): runs the command given to it with the stand-in
# modem on a serial port that SerialPort.GetPortNames() lists. In a private mount namespace it
# mounts a tmpfs on /sys/class/tty (where only the stand-in's port is listed), builds the DTR/RTS
# shim (ptyshim.c) and the stand-in, starts the stand-in (socat links a pty at /dev/ttyUSB<pid>),
# and runs the command with LD_PRELOAD set to the shim and SIM800L_CONTROL_PORT set to the
# stand-in's control port on 127.0.0.1. Returns the command's exit code. Needs root, the .NET SDK,
# socat and gcc.  Example: bash stubs/sim800l/with-modem.sh dotnet test CallAgent.sln
set -euo pipefail
if [ $# -eq 0 ]; then echo "usage: $0 <command> [args...]" >&2; exit 2; fi
if [ "${SIM800L_IN_NAMESPACE:-}" != 1 ]; then
  exec env SIM800L_IN_NAMESPACE=1 unshare -m --propagation private bash "$0" "$@"
fi
unset SIM800L_IN_NAMESPACE

here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d "${TMPDIR:-/tmp}/sim800l.XXXXXX")
gcc -shared -fPIC -O2 -o "$work/ptyshim.so" "$here/ptyshim.c" -ldl
if ! dotnet build "$here/Sim800LStandIn.csproj" -nologo -v q -o "$work/standin" >"$work/build.log" 2>&1; then
  cat "$work/build.log" >&2; exit 1
fi

mount -t tmpfs tmpfs /sys/class/tty
# /dev is shared with other runs, so the port is numbered after this process.
n=$$; while [ -e "/dev/ttyUSB$n" ] || [ -L "/dev/ttyUSB$n" ]; do n=$((n + 1)); done
export SIM800L_PORT="/dev/ttyUSB$n"
dotnet "$work/standin/Sim800LStandIn.dll" "$work/control-port" 2>"$work/standin.log" &
standin=$!
# The work folder (build, log) is kept only when the command failed.
trap 'kill "$standin" 2>/dev/null; wait "$standin" 2>/dev/null; rm -f "$SIM800L_PORT"; [ "${rc:-1}" = 0 ] && rm -rf "$work"' EXIT

for _ in $(seq 300); do
  [ -s "$work/control-port" ] && [ -e "$SIM800L_PORT" ] && break
  kill -0 "$standin" 2>/dev/null || { cat "$work/standin.log" >&2; exit 1; }
  sleep 0.1
done
[ -e "$SIM800L_PORT" ] || { echo "the stand-in's port did not appear" >&2; exit 1; }
export SIM800L_CONTROL_PORT=$(cat "$work/control-port")
echo "SIM800L stand-in: port $SIM800L_PORT, control 127.0.0.1:$SIM800L_CONTROL_PORT, log $work/standin.log" >&2

set +e
LD_PRELOAD="$work/ptyshim.so${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
rc=$?
exit $rc
