#!/usr/bin/env bash
# Builds FFmpeg 7.1 (shared libraries, only the parts Media uses) for the Media tests on Linux, where
# Debian 12 ships only 5.1: from Debian 13's source package into .ffmpeg/ of the checkout, which the
# test project copies beside the tests. Does nothing when that build is already there. Needs root.
set -euo pipefail
cd "$(dirname "$0")/.."
out="$PWD/.ffmpeg"
[ -e "$out/lib/libavcodec.so.61" ] && exit 0
export DEBIAN_FRONTEND=noninteractive
# The deb-src entry is the machine's own first apt entry, for trixie's sources.
src=/etc/apt/sources.list.d/ffmpeg-trixie-src.sources
if [ ! -e "$src" ]; then
  awk 'BEGIN { RS = "" } NR == 1 { print; exit }' /etc/apt/sources.list.d/debian.sources \
    | sed -e 's/^Types: deb$/Types: deb-src/' -e 's/^Suites: .*/Suites: trixie/' > "$src"
fi
apt-get update
apt-get install -y --no-install-recommends libopenh264-dev pkg-config zlib1g-dev
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
apt-get source --download-only ffmpeg
tar xf ffmpeg_*.orig.tar.xz
cd ffmpeg-*/
./configure --prefix="$out" --enable-shared --disable-static --disable-programs --disable-doc \
  --disable-asm --disable-autodetect --enable-zlib --disable-everything --enable-libopenh264 \
  --enable-encoder=libopenh264,aac --enable-decoder=h264,aac,png,mjpeg,mp3,pcm_s16le \
  --enable-parser=h264,aac,png,mjpeg --enable-muxer=mp4 \
  --enable-demuxer=mov,flv,image2,png_pipe,jpeg_pipe,mp3,wav --enable-protocol=file,rtmp,tcp
make -j"$(nproc)"
make install
