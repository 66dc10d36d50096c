#!/bin/sh
# Builds the simulator's STAND-IN (see simconnect.c) under the directory given: the SimConnect
# library as native/msfs2024/SimConnect.dll, and the stand-in simulator process
# native/FlightSimulator2024, a copy of sleep named as SimProcess looks for the sim.
set -e
out="$1"
mkdir -p "$out/native/msfs2024"
gcc -shared -fPIC -O2 -Wall -o "$out/native/msfs2024/SimConnect.dll" "$(dirname "$0")/simconnect.c"
cp "$(command -v sleep)" "$out/native/FlightSimulator2024"
