#!/usr/bin/env bash
# Starts the recorder here: builds it, starts the server stand-in (stubs/servidor) if it is not
# running, prints a pairing code for a sample account and runs the exe under Mono with the sample
# devices (stubs/aparelhos). Arguments go to the exe (--bandeja, --teste CODIGO [SEGUNDOS]).
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all APARELHOS="${APARELHOS:-$PWD/stubs/aparelhos}"
url=http://localhost:47310/
dotnet build -v q -nologo src/Gravata4W.csproj >/dev/null
dotnet build -v q -nologo stubs/servidor/Servidor.csproj >/dev/null
if ! curl -s -o /dev/null "${url}desktop/versao.txt"; then
  mkdir -p dados/servidor
  nohup mono stubs/servidor/bin/Debug/net48/Servidor.exe "$url" dados/servidor >>dados/servidor.log 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null "${url}desktop/versao.txt" && break; sleep 0.2; done
fi
codigo=$(curl -s "${url}codigo?nome=Maria%20Souza&email=maria@exemplo.com.br")
echo "Código de conexão: $codigo"
[ "$*" = --teste ] && set -- --teste "$codigo"    # the trial with this code
exec mono src/bin/Debug/net48/Gravata4W.exe "$@"
