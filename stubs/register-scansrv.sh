#!/usr/bin/env bash
# Stand-in for the scanning tool's installer, whose COM registration can't be had here.
# Writes into Mono's registry folder (MONO_REGISTRY_PATH) the keys that src/Program.cs reads:
# HKCR Scansrv.Application\CLSID, whose default value is a new {clsid}, and
# HKLM SOFTWARE\Classes\CLSID\{clsid}\LocalServer32, whose default value is the server path given.
# Mono keeps each key as a lower-case folder and its values in values.xml. Prints the new CLSID.
# Usage: MONO_REGISTRY_PATH=DIR stubs/register-scansrv.sh SERVER_PATH
set -eu
server=${1:?usage: register-scansrv.sh SERVER_PATH}
registry=${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the Mono registry folder}
clsid="{$(cat /proc/sys/kernel/random/uuid)}"
# default_value KEY_FOLDER VALUE
default_value() {
    mkdir -p "$1"
    printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$2" > "$1/values.xml"
}
default_value "$registry/ClassesRoot/scansrv.application/clsid" "$clsid"
server=$(printf '%s' "$server" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g')
default_value "$registry/LocalMachine/software/classes/clsid/$clsid/localserver32" "$server"
echo "$clsid"
