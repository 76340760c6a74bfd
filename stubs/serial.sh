#!/bin/sh
# Stand-in for serial devices (see README.md). Builds the ioctl library of ptyioctl.c, links a
# socat pty as COMn in the working directory for each COM port of the WIN32_PNPENTITY table,
# and runs the command given with the library in LD_PRELOAD.
stubs=$(cd "$(dirname "$0")" && pwd)
trap 'kill $devices 2>/dev/null' EXIT
trap 'exit 1' INT TERM
gcc -shared -fPIC -o "$stubs/ptyioctl.so" "$stubs/ptyioctl.c" -ldl || exit 1

for port in $(grep -o '(COM[0-9]*)' "${WIN32_PNPENTITY:-/dev/null}" | tr -d '()'); do
    socat pty,raw,echo=0,link=$port pty,raw,echo=0 &
    devices="$devices $!"
done
sleep 1

LD_PRELOAD=$stubs/ptyioctl.so "$@"
