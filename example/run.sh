#!/usr/bin/env bash
# Starts moto's S3 server and aiosmtpd on free loopback ports, runs the example on the given
# police report and template (default: the pair in this folder), then stops them.
set -u
here=$(cd "$(dirname "$0")" && pwd)
report=${1:-$here/report.pdf}
template=${2:-$here/template.pdf}
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }
s3=$(free_port); smtp=$(free_port)
python3 -m moto.server -H 127.0.0.1 -p "$s3" >/tmp/example-s3.log 2>&1 & s3_pid=$!
/usr/bin/python3 -u -m aiosmtpd -n -l "127.0.0.1:$smtp" >/tmp/example-smtp.log 2>&1 & smtp_pid=$!
trap 'kill $s3_pid $smtp_pid 2>/dev/null' EXIT
for port in "$s3" "$smtp"; do
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
done
dotnet build "$here/Example.csproj" -nologo -v q -clp:ErrorsOnly || exit 1
ObjectStorage__ServiceUrl="http://127.0.0.1:$s3" Smtp__Port="$smtp" \
  dotnet run --no-build --project "$here/Example.csproj" -- "$report" "$template"
