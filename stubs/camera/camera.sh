#!/bin/sh
# Stand-in for the camera: sends a live test picture (ffmpeg's testsrc pattern with a frame counter)
# and a 1 kHz tone, H.264 + AAC in MPEG-TS, to udp://127.0.0.1:23000 (or the port given as first
# argument), in real time until stopped (Ctrl+C or kill). It runs Debian's ffmpeg under the process
# name "camera-ffmpeg" (a symlink in a temp folder), because the scoring service stops every process
# named "ffmpeg" when it starts. Point the service at it with streamUrl=udp://127.0.0.1:23000,
# binPath=/usr/bin, forceMinMaxPort=false.
# Usage: stubs/camera/camera.sh [port]
PORT="${1:-23000}"
FFMPEG="$(command -v ffmpeg)" || { echo "camera.sh: ffmpeg is missing (apt-get install -y ffmpeg)" >&2; exit 1; }
DIR="$(mktemp -d)" || exit 1
ln -s "$FFMPEG" "$DIR/camera-ffmpeg" || exit 1
echo "camera.sh: sending a test pattern to udp://127.0.0.1:$PORT"
# Headers with every key frame (once a second), so a recorder that joins later can decode at once.
"$DIR/camera-ffmpeg" -hide_banner -loglevel warning -nostdin \
	-re -f lavfi -i "testsrc=size=1280x720:rate=25" \
	-re -f lavfi -i "sine=frequency=1000:sample_rate=48000" \
	-map 0:v -map 1:a \
	-c:v libx264 -preset veryfast -tune zerolatency -pix_fmt yuv420p -g 25 -b:v 2M -x264-params repeat-headers=1 \
	-c:a aac -b:a 128k \
	-f mpegts "udp://127.0.0.1:$PORT?pkt_size=1316" &
PID=$!
cleanup() { kill "$PID" 2>/dev/null; wait "$PID" 2>/dev/null; rm -rf "$DIR"; }
trap 'cleanup; exit 0' INT TERM
wait "$PID"
STATUS=$?
rm -rf "$DIR"
exit $STATUS
