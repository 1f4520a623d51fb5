#!/bin/sh
# Starts the Active Directory stand-in (OpenLDAP's slapd) on 127.0.0.1, loaded with directory.ldif.
# Usage: stubs/ldap/start.sh [port]   (port 3389 by default; data under $LDAP_DATA, by default
# /tmp/exchangemwi-ldap; a slapd started there before is stopped first)
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-3389}
data=${LDAP_DATA:-/tmp/exchangemwi-ldap}
[ -f "$data/slapd.pid" ] && kill "$(cat "$data/slapd.pid")" 2>/dev/null && sleep 1
rm -rf "$data"
mkdir -p "$data"
sed "s#@HERE@#$here#; s#@DATA@#$data#" "$here/slapd.conf" > "$data/slapd.conf"
slapadd -f "$data/slapd.conf" -l "$here/directory.ldif"
slapd -f "$data/slapd.conf" -h "ldap://127.0.0.1:$port/"
