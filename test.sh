#!/bin/bash
# Builds the library, the SmugMug stand-in and the tests, then runs every test under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
out=tests/bin/Debug/net48
case "$(uname -m)" in aarch64|arm64) arch=arm64 ;; *) arch=x64 ;; esac
# Magick.NET's native library carries its own GLib: it must be loaded before libgdiplus.
LD_PRELOAD="$PWD/$out/libMagick.Native-Q8-$arch.dll.so" \
  mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$out/Tests.dll" -noshadow "$@"
