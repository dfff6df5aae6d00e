#!/bin/sh
# Stand-in for Steam's installer, a host program that is not rebuilt here: it
# writes SteamPath, the absolute path of this folder, into Mono's file-backed
# registry (HKEY_CURRENT_USER\Software\Valve\Steam) under $HOME/.mono/registry.
steam=$(cd "$(dirname "$0")" && pwd)
key="$HOME/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$key"
printf '<values>\n  <value name="SteamPath" type="string">%s</value>\n</values>\n' "$steam" > "$key/values.xml"
echo "SteamPath = $steam"
