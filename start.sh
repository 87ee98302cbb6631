#!/bin/bash
# Builds CpuSpeedMonitor into bin/run and starts it under Mono with the stand-ins of stubs/:
# PATH for explorer.exe, schtasks and nvidia-smi, LD_LIBRARY_PATH for libpowrprof.so. PingTarget
# comes from $PING_TARGET (default 127.0.0.1). Without a display it starts Xvfb with trayer for the
# notification area. Installs what it lacks on a fresh Debian machine.
set -e
cd "$(dirname "$0")"
need=
command -v mono >/dev/null || need="$need mono-devel"
command -v gcc >/dev/null || need="$need gcc"
[ -n "$DISPLAY" ] || { command -v Xvfb >/dev/null || need="$need xvfb"; command -v trayer >/dev/null || need="$need trayer"; }
[ -z "$need" ] || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need; }
dotnet build CpuSpeedMonitor.csproj -c Release -o bin/run -nologo -v q
gcc -shared -fPIC -O2 -o bin/run/libpowrprof.so stubs/powrprof.c
sed -i "s|key=\"PingTarget\" value=\"[^\"]*\"|key=\"PingTarget\" value=\"${PING_TARGET:-127.0.0.1}\"|" bin/run/CpuSpeedMonitor.exe.config
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:${XVFB_DISPLAY:-99}
  Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp & xvfb=$!
  sleep 1
  trayer --edge top --align right --widthtype request --height 32 --SetDockType true & tray=$!
  trap 'kill $tray $xvfb 2>/dev/null' EXIT
  sleep 1
fi
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/bin/run${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
rc=0
mono "$PWD/bin/run/CpuSpeedMonitor.exe" || rc=$?
# a restart (update, crash guard, memory watchdog) goes on with the same display
while pgrep -f "$PWD/bin/run/CpuSpeedMonitor.exe" >/dev/null; do sleep 1; done
exit $rc
