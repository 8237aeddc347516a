#!/usr/bin/env bash
# Stand-in for the download server: builds the stand-in game (juego.cs), publishes it with
# crear_paquete into a folder and serves that folder as plain static files on this machine.
#   bash stubs/servir.sh [port] [folder]     (defaults: 8000, /tmp/sly_servidor)
set -euo pipefail
puerto=${1:-8000}
salida=${2:-/tmp/sly_servidor}
raiz=$(cd "$(dirname "$0")/.." && pwd)
juego=$(mktemp -d)
dotnet build "$raiz/src/SlyTrozos/SlyTrozos.csproj" -c Release -v q -nologo
mcs -nologo -target:winexe -r:System.Windows.Forms.dll -out:"$juego/Juego.exe" "$raiz/stubs/juego.cs"
# algo de peso, para que la descarga se vea avanzar
head -c 20000000 /dev/urandom > "$juego/datos.bin"
mono "$raiz/src/SlyTrozos/bin/Release/net48/crear_paquete.exe" "$juego" "$salida" 1 "1.0" Juego.exe
rm -rf "$juego"
echo "sirviendo $salida en http://127.0.0.1:$puerto"
exec python3 -m http.server --bind 127.0.0.1 --directory "$salida" "$puerto"
