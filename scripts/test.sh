#!/bin/sh
# Builds every part outside the network namespace (NuGet), then runs all tests inside it, on a
# display of their own (xvfb-run), where the editor tests open LecConfigEditor's window.
set -e
cd "$(dirname "$0")/.."
dotnet build LEC.slnx
scripts/netns.sh
mkdir -p .run
export MONO_IOMAP=all
# Every BaseThread worker holds a thread-pool thread for as long as it runs; Mono would add
# pool threads slowly beyond its minimum (threads per CPU), delaying accepts and event delivery.
export MONO_THREADS_PER_CPU=${MONO_THREADS_PER_CPU:-50}
export MONO_REGISTRY_PATH="$PWD/.run/test-registry"
exec ip netns exec "${LEC_NETNS:-lec}" xvfb-run -a -s "-screen 0 1024x768x24" dotnet test --no-build tests/Tests.csproj "$@"
