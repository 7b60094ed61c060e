#!/usr/bin/env bash
# Puts one registry key in place for Mono, keeping the Windows spelling of its name (see
# registry.c): regkey.sh 'HKEY_USERS\S-1-5-21-1\Software\Zalbevan\Configuration\ButtonC2' \
#   Method=Exposure Target=Lightroom Value=
# makes the key's folder under $MONO_REGISTRY_PATH (default /etc/mono/registry) and writes the
# given values, as strings, in place of those it had.
set -eu
key=$1; shift
root=${MONO_REGISTRY_PATH:-/etc/mono/registry}
hive=${key%%\\*}; rest=${key#*\\}
case $hive in
  HKEY_USERS|HKU) hive=Users ;;
  HKEY_LOCAL_MACHINE|HKLM) hive=LocalMachine ;;
  *) echo "regkey.sh: unknown hive $hive" >&2; exit 2 ;;
esac
dir="$root/$hive/${rest//\\//}"
mkdir -p "$dir"
escape() { local s=${1//&/&amp;}; s=${s//</&lt;}; printf '%s' "${s//>/&gt;}"; }
{
  echo "<values>"
  for pair in "$@"; do
    echo "<value name=\"$(escape "${pair%%=*}")\" type=\"string\">$(escape "${pair#*=}")</value>"
  done
  echo "</values>"
} > "$dir/values.xml"
