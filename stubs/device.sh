#!/usr/bin/env bash
# Starts the device stand-in (DeviceStub, standing in for the PROTON device) behind the serial
# port /dev/ttyUSB0, then runs the given command where SerialPort.GetPortNames lists that port:
# in a private mount namespace that hides /sys/class, so .NET lists /dev/ttyUSB* (needs root and
# socat). The stand-in starts with the images in DEVICE_IMAGES (default: 0=1.0.0 1=2.1.0).
# Usage: stubs/device.sh COMMAND [ARGUMENTS...]
set -e
if [ -z "$DEVICE_NAMESPACE" ]; then
  exec env DEVICE_NAMESPACE=1 unshare -m sh -c 'mount -t tmpfs none /sys/class && exec bash "$0" "$@"' "$0" "$@"
fi
dir=$(mktemp -d)
dotnet build -v q -o "$dir/stub" "$(dirname "$0")/DeviceStub" >/dev/null
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link="$dir/device" &
trap 'kill $(jobs -p); rm -rf "$dir" /dev/ttyUSB0' EXIT
while [ ! -e "$dir/device" ]; do sleep 0.1; done
dotnet "$dir/stub/DeviceStub.dll" "$dir/device" ${DEVICE_IMAGES:-0=1.0.0 1=2.1.0} &
"$@"
