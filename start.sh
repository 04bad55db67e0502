#!/usr/bin/env bash
# Builds AlmeRel and starts it under Mono, with Whisper's native library on LD_LIBRARY_PATH.
set -e
cd "$(dirname "$0")"
dotnet build src/AlmeRel.csproj -nologo -v q
out="$PWD/src/bin/Debug/net48"
case "$(uname -m)" in aarch64|arm64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac
export LD_LIBRARY_PATH="$out/runtimes/$rid${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono "$out/AlmeRel.exe" "$@"
