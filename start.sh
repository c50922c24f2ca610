#!/bin/bash
# Builds SSO.dll and starts, in the background, the client site src/ at http://localhost:8080/
# and the stand-in SSO server stubs/sso-server/ at http://localhost:8081/ (Mono FastCGI behind nginx).
set -e
cd "$(dirname "$0")"
dotnet build src/SSO.csproj -nologo -v q
mkdir -p stubs/sso-server/bin
cp -u src/bin/SSO.dll stubs/sso-server/bin/
for site in src:9080 stubs/sso-server:9081
do
    if ! pgrep -f "tcp:127.0.0.1:${site#*:}" > /dev/null
    then
        setsid fastcgi-mono-server4 "/applications=/:$PWD/${site%:*}" "/socket=tcp:127.0.0.1:${site#*:}" > "/tmp/sso-${site#*:}.log" 2>&1 < /dev/null &
    fi
done
nginx -p "$PWD/" -c nginx.conf -s reload 2> /dev/null || nginx -p "$PWD/" -c nginx.conf
timeout 120 bash -c "until (: < /dev/tcp/127.0.0.1/9080 && : < /dev/tcp/127.0.0.1/9081) 2> /dev/null; do sleep 1; done"
