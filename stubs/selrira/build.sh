#!/bin/sh
# Builds the stand-in for the native library selrira_5_0 into $1/libselrira_5_0.so.
# The tables of names and values are taken from the C# sources at build time.
set -e
here=$(cd "$(dirname "$0")" && pwd)
src="$here/../../evnerel/src"
gen=$(mktemp -d)
trap 'rm -rf "$gen"' EXIT
# enum members "    name = value," of one enum of enums.cs as X(NAME, value)
members() {
  sed -n "/^public enum $1 {/,/^}/s/^ *\([a-z_0-9]*\) = \([0-9]*\).*/X(\U\1\E, \2)/p" "$src/enums.cs"
}
members rescode > "$gen/rescode.h"
members iparam > "$gen/iparam.h"
members callbackcode > "$gen/callbackcode.h"
sed -n '/^  public class Val$/,/^  }$/s/.* const [a-z]* \([a-z_0-9]*\) = \(.*\);/X(\U\1\E, \2)/p' \
  "$src/evnerel.cs" > "$gen/val.h"
gcc -shared -fPIC -O2 -Wall -I "$gen" -o "$1/libselrira_5_0.so" "$here/selrira.c"
