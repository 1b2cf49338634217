# Starts the stand-in servers when they are not already answering: chrony (network time on 127.0.0.1) and the
# fiscal module stand-in (http://127.0.0.1:3448/rpc/api/). Sourced by run.sh; test.sh sources it with "ntp" to start
# chrony alone.
stubs_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
if ! python3 -c "import socket; s = socket.socket(2, 2); s.settimeout(1); s.sendto(b'\x1b' + bytes(47), ('127.0.0.1', 123)); s.recv(48)" 2>/dev/null; then
  chronyd -x -f "$stubs_dir/chrony.conf"
fi
[ "${1:-}" = ntp ] && return
module_answers() { curl -s -m 2 -d '{"id":0,"method":"Api.GetInfo","params":{}}' http://127.0.0.1:3448/rpc/api/ >/dev/null 2>&1; }
if ! module_answers; then
  [ -f "$stubs_dir/FiscalModule/bin/Debug/net48/FiscalModule.exe" ] || dotnet build "$stubs_dir/FiscalModule" -v q -nologo >&2
  nohup mono "$stubs_dir/FiscalModule/bin/Debug/net48/FiscalModule.exe" >/tmp/uzfiscal-module.log 2>&1 &
  for _ in $(seq 50); do
    module_answers && break
    sleep 0.2
  done
fi
