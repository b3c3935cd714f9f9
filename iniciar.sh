#!/usr/bin/env bash
# Start command: builds the launcher and the game stand-in into the game folder teste/jogo/ (ignored
# by git), starts the stand-in site and patch server (stubs/servidor.py) on 127.0.0.1 over stubs/patch,
# then the launcher under mono. The server stops once no launcher of that folder runs any more (a
# self-update hands over to a new process). PORTA sets the server's port (8740).
set -e
cd "$(dirname "$0")"
porta=${PORTA:-8740}
jogo=$PWD/teste/jogo
dotnet build src -nologo -v q -o "$jogo"
dotnet build stubs/jogo -nologo -v q -o "$jogo"
[ -f teste/site.json ] || cp stubs/site.json teste/site.json
[ -f "$jogo/Launcher.ini" ] || printf '[Launcher]\r\nNomeServidor=Milezo MU\r\nSite=http://127.0.0.1:%s\r\nUpdateUrl=http://127.0.0.1:%s/patch/\r\nIP=127.0.0.1\r\nPorta=44405\r\nAtualizacaoAutomatica=1\r\nFecharAoJogar=1\r\n' "$porta" "$porta" > "$jogo/Launcher.ini"
python3 stubs/servidor.py "$porta" stubs/patch teste/site.json &
trap "kill $!" EXIT
sleep 1
(cd "$jogo" && mono Launcher.exe "$@")
while pgrep -f "$jogo/Launcher.exe" >/dev/null; do sleep 1; done
