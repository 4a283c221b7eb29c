#!/usr/bin/env bash
# Starts the stand-ins of stubs/ on this machine (the CORE hub, geocoding and IP geolocation on
# 127.0.0.1:$CORE_PORT, default 5000), then the agent with every setting pointed at them, and
# stops the stand-ins when the agent exits. The simulated dongle's transmitter defaults to
# 100 MHz FM (RTLSDR_STUB_TX_HZ, RTLSDR_STUB_TX_MODE, RTLSDR_STUB_TX_AUDIO).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${CORE_PORT:-5000}"
out="$root/src/bin/Debug/net48"

dotnet build "$root/src" -nologo -v:q
dotnet build "$root/stubs/CoreHub" -nologo -v:q

dotnet "$root/stubs/CoreHub/bin/Debug/net10.0/CoreHub.dll" --urls "http://127.0.0.1:$port" &
hub=$!
trap 'kill $hub 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.5; done

cd "$out"
# A real ggml-base.bin is used where one is present; else the stand-in model.
[ -f ggml-base.bin ] || python3 "$root/stubs/make_model.py" ggml-base.bin
case "$(uname -m)" in aarch64|arm64) arch=arm64 ;; *) arch=x64 ;; esac
export LD_LIBRARY_PATH="$out/runtimes/linux-$arch${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export HubUrl="http://127.0.0.1:$port/hubs/agent"
export GEOCODING_API_URL="http://127.0.0.1:$port/maps/api/geocode/json" GOOGLE_MAPS_API_KEY="${GOOGLE_MAPS_API_KEY:-local}"
export IP_GEOLOCATION_URL="http://127.0.0.1:$port/json/"
export RTLSDR_STUB_TX_HZ="${RTLSDR_STUB_TX_HZ:-100000000}" RTLSDR_STUB_TX_MODE="${RTLSDR_STUB_TX_MODE:-FM}"

if [ -n "${DISPLAY:-}" ]; then
    mono Dravevel.Radio.Agent.exe
else
    xvfb-run -a mono Dravevel.Radio.Agent.exe
fi
