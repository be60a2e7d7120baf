#!/usr/bin/env bash
# Starts SolteRia with stand-in devices. Builds the program, creates the stand-in network
# (stubs/netns.sh; prefix $SOLTERIA_NS, default "solteria"), starts stubs/device.py in
# "<prefix>-dev" with a Lordelin device (192.168.50.20) and a Lantronix-type device
# (192.168.50.30), places the LordeNia stand-in beside the program, and runs SolteRia.exe under
# Mono in "<prefix>-pc" (this computer, 192.168.50.1/24) with stubs/ first on PATH, on $DISPLAY
# if set, else under Xvfb. Everything it created is removed when the program exits; files the
# devices receive over TFTP stay in $SOLTERIA_RECORD_DIR (default /tmp/solteria-tftp). Needs root.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
export SOLTERIA_NS=${SOLTERIA_NS:-solteria}
out=$root/src/bin/Debug/net48

dotnet build src
placed=
cleanup()
{
    [ -n "${devices:-}" ] && kill "$devices" 2>/dev/null && wait "$devices" || true
    stubs/netns.sh down
    [ -n "$placed" ] && rm -rf "$out/LordeNia"
    rm -rf "$log"
}
log=$(mktemp)
trap cleanup EXIT

if [ -d stubs/LordeNia ] && [ ! -e "$out/LordeNia" ]; then
    cp -r stubs/LordeNia "$out/LordeNia"
    placed=1
fi

stubs/netns.sh up
ip netns exec "$SOLTERIA_NS-dev" python3 stubs/device.py \
    --lordelin "02-11-22-33-44-55,192.168.50.20/24,IO-Module 8,1234,1" \
    --lantronix "00-20-4A-12-34-56,192.168.50.30/24,XPort,Line 1" \
    --record-dir "${SOLTERIA_RECORD_DIR:-/tmp/solteria-tftp}" > >(tee "$log") &
devices=$!
for _ in $(seq 50); do
    grep -q '^ready' "$log" && break
    kill -0 "$devices" || exit 1
    sleep 0.2
done
grep -q '^ready' "$log"

if [ -n "${DISPLAY:-}" ]; then display=(); else display=(xvfb-run -a); fi
ip netns exec "$SOLTERIA_NS-pc" env PATH="$root/stubs:$PATH" "${display[@]}" mono "$out/SolteRia.exe"
