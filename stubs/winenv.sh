#!/bin/sh
# Stand-in for the Windows parts that Driver_Sweeper reads: backslash paths (MONO_IOMAP), the
# folders windir and ProgramFiles, and a registry (Mono's, kept as folders) that has the RunOnce key.
# Usage: stubs/winenv.sh COMMAND [ARGUMENTS...]; DS_WINROOT names the root folder (default .winroot).
set -e
ROOT="${DS_WINROOT:-$(cd "$(dirname "$0")/.." && pwd)/.winroot}"
export MONO_IOMAP=all
export windir="$ROOT/Windows"
export ProgramFiles="$ROOT/Program Files"
export MONO_REGISTRY_PATH="$ROOT/Registry"
mkdir -p "$windir" "$ProgramFiles" \
    "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/runonce"
exec "$@"
