#!/usr/bin/env bash
# Runs the xunit tests under Mono with the environment the programs run with.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" build/bin/Tests.dll -noshadow "$@"
