#!/bin/sh
# Builds the DXPhysicsNative stand-in, libDXPhysicsNative.so, beside this script (needs gcc and Debian's libchipmunk-dev).
cd "$(dirname "$0")" && gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o libDXPhysicsNative.so DXPhysicsNative.c -lchipmunk -lpthread -lm
