#!/bin/bash
# ./run.sh test          installs what a new machine lacks, builds, and runs the tests
# ./run.sh NetCheckGUI   starts that program (likewise ./run.sh DlMan)
# Everything runs inside the stand-in network of stubs/netns.sh, with the stubs/ stand-ins
# (the book server stand-in included).
set -e
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 LD_LIBRARY_PATH=$PWD/stubs/lib
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v ip >/dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb iproute2 >/dev/null
fi
dotnet build tests -v q
mkdir -p stubs/lib
cc -shared -fPIC -O2 -o stubs/lib/libiphlpapi.so stubs/iphlpapi.c
stubs/netns.sh
in_net="ip netns exec netcheck"
$in_net python3 stubs/bookserver.py stubs/bookdata 2>/dev/null &
trap "kill $!" EXIT
[ -n "$DISPLAY" ] || in_net="$in_net xvfb-run -a"
case "$1" in
	test) $in_net dotnet test tests --no-build ;;
	*) $in_net mono "$1"/bin/Debug/net48/"$1".exe ;;
esac
