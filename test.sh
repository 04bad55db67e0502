#!/usr/bin/env bash
# Builds AlmeRel and its tests and runs them under Mono in a virtual X display. Whisper's native
# library is found through LD_LIBRARY_PATH in the test output's runtimes folder.
set -e
cd "$(dirname "$0")"
case "$(uname -m)" in aarch64|arm64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac
export LD_LIBRARY_PATH="$PWD/tests/AlmeRel.Tests/bin/Debug/net48/runtimes/$rid${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec xvfb-run -a dotnet test tests/AlmeRel.Tests "$@"
