#!/usr/bin/env bash
# Starts the stand-in for the music service's server (used for tries and tests), not the real service, at
# https://media.quarevel.com (127.0.0.1:443): local CA and certificate (trusted for Mono), hosts line, build,
# background start; returns once version.json answers. "start-server.sh stop" stops it. Runs as root.
set -euo pipefail
D=$(cd "$(dirname "$0")" && pwd);S=$D/server;C=$S/cert;R=$S/run;P=$R/server.pid
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
up(){ curl -fsS --max-time 5 --cacert "$C/ca.crt" https://media.quarevel.com/suena/windows/app/version.json >/dev/null 2>&1; }
alive(){ [ -f "$P" ] && kill -0 "$(cat "$P")" 2>/dev/null; }
stop(){ if alive; then kill "$(cat "$P")";for _ in $(seq 50);do alive||break;sleep 0.2;done;fi;rm -f "$P"; }
if [ "${1:-}" = stop ];then stop;echo "Servidor sustituto detenido.";exit 0;fi
mkdir -p "$C" "$R"
if [ ! -s "$C/server.crt" ];then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$C/ca.key" -out "$C/ca.crt" -subj "/CN=SuenaPlay CA local (sustituto) $(date +%s)" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout "$C/server.key" -out "$C/server.csr" -subj /CN=media.quarevel.com 2>/dev/null
  printf 'subjectAltName=DNS:media.quarevel.com\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' >"$C/ext"
  openssl x509 -req -in "$C/server.csr" -CA "$C/ca.crt" -CAkey "$C/ca.key" -CAcreateserial -days 825 -sha256 -extfile "$C/ext" -out "$C/server.crt" 2>/dev/null
fi
command -v cert-sync >/dev/null && cert-sync --quiet --user "$C/ca.crt" >/dev/null
grep -qE '^127\.0\.0\.1[[:space:]]+media\.quarevel\.com([[:space:]]|$)' /etc/hosts || echo '127.0.0.1 media.quarevel.com' >>/etc/hosts
if up;then echo "El servidor sustituto ya responde en https://media.quarevel.com/suena/";exit 0;fi
stop
dotnet build "$D/installer" -c Release -nologo -v q >"$R/build.log" 2>&1 && dotnet build "$S" -c Release -nologo -v q >>"$R/build.log" 2>&1 || { cat "$R/build.log";exit 1; }
setsid nohup dotnet "$S/bin/Release/net10.0/SuenaServidor.dll" --cuentas "$S/cuentas.json" --instalador "$D/installer/bin/Release/net48/SuenaPlayInstalador.exe" \
  --cert "$C/server.crt" --key "$C/server.key" </dev/null >"$R/server.log" 2>&1 & echo $! >"$P"
for _ in $(seq 60);do
  if up;then echo "Servidor sustituto listo en https://media.quarevel.com/suena/ (pid $(cat "$P"), CA $C/ca.crt, log $R/server.log)";exit 0;fi
  alive||break;sleep 1
done
echo "El servidor sustituto no respondió:" >&2;cat "$R/server.log" >&2;stop;exit 1
