#!/bin/bash
# Runs the example against the SmugMug stand-in: ./example.sh photo.jpg clip.mp4 out/
set -e
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/example/Example.csproj" -nologo -v q
dotnet build "$here/stubs/SmugMugServer/SmugMugServer.csproj" -nologo -v q
out="$here/example/bin/Debug/net48"
case "$(uname -m)" in aarch64|arm64) arch=arm64 ;; *) arch=x64 ;; esac

mono "$here/stubs/SmugMugServer/bin/Debug/net48/SmugMugServer.exe" 18735 example-key example-secret example-token example-token-secret &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/18735) 2>/dev/null && break; sleep 0.2; done

# Magick.NET's native library carries its own GLib: it must be loaded before libgdiplus.
LD_PRELOAD="$out/libMagick.Native-Q8-$arch.dll.so" mono "$out/Example.exe" "$@"
