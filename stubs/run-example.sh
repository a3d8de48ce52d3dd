#!/usr/bin/env bash
# Starts the stand-ins (stubs/Melvolin.StandIn: portal, hub, site page, KNX/IP interface, UPnP
# device, all on 127.0.0.1) and the example program against them. Extra arguments go to the
# example. Ends with the example (Ctrl-C or end of input).
set -euo pipefail
cd "$(dirname "$0")/.."
# the client trusts the stand-in's test CA through its environment; the stand-in writes it there
export SSL_CERT_FILE=/tmp/melvolin-standin/ca.pem
dotnet build stubs/Melvolin.StandIn -v q -nologo
dotnet build examples/Melvolin.Example -v q -nologo
dotnet stubs/Melvolin.StandIn/bin/Debug/net10.0/Melvolin.StandIn.dll &
standin=$!
trap 'kill $standin 2>/dev/null' EXIT
for _ in $(seq 1 100); do
    if [ -f "$SSL_CERT_FILE" ] && (exec 3<>/dev/tcp/127.0.0.1/44301) 2>/dev/null; then break; fi
    sleep 0.2
done
dotnet examples/Melvolin.Example/bin/Debug/net10.0/Melvolin.Example.dll \
    --service SANBT568R5F47VU6H722 --akey 6f1c2a9e4b7d40e3a5c8f0d2b1e9a7c4 \
    --proxy webserver.lan:44303:18080:site-page --local-site "$@"
