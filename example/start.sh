#!/bin/bash
# Starts the example site on http://127.0.0.1:8080/ : builds what is missing, copies the built
# assemblies and the project's markup into this folder, then starts the SQL Server stand-in
# (127.0.0.1:1433), fastcgi-mono-server4 (127.0.0.1:9001) and nginx (127.0.0.1:8080).
# Stop with example/stop.sh. Pids, logs and nginx's files go to $BLOGWIKI_STATE (default /tmp/blogwiki-example).
set -e
EXAMPLE=$(cd "$(dirname "$0")" && pwd)
ROOT=$(dirname "$EXAMPLE")
STATE=${BLOGWIKI_STATE:-/tmp/blogwiki-example}
FASTCGI_PORT=9001   # the same port as fastcgi_pass in nginx.conf
export MONO_IOMAP=all
mkdir -p "$STATE"
cd "$ROOT"

# 1. Build the solution when an assembly is missing or older than a source file.
PARTS="FeatureReceiver FieldTypes Pages TimeJob WebControls WebParts Common"
SP_DLL=stubs/SharePoint/bin/Debug/net48/Microsoft.SharePoint.dll
SQL_EXE=stubs/SqlServer/bin/Debug/net48/SqlServer.exe
need_build=no
[ -f "$SP_DLL" ] || need_build=yes
if [ ! -f "$SQL_EXE" ] || [ -n "$(find stubs/SqlServer -name '*.cs' -newer "$SQL_EXE" -not -path '*/obj/*' | head -1)" ]; then
  need_build=yes
fi
for part in $PARTS; do
  dll=BlogWiki.Poc.$part/bin/Debug/net48/BlogWiki.Poc.$part.dll
  if [ ! -f "$dll" ] || [ -n "$(find "BlogWiki.Poc.$part" stubs/SharePoint -name '*.cs' -newer "$dll" -not -path '*/obj/*' | head -1)" ]; then
    need_build=yes
  fi
done
if [ $need_build = yes ]; then
  dotnet build BlogWiki.Poc.sln -nologo -v q
fi

# 2. The site's bin: the project's assemblies and the SharePoint stand-in.
mkdir -p "$EXAMPLE/bin" "$EXAMPLE/_layouts/WikiCategory" "$EXAMPLE/_layouts/1033"
for part in $PARTS; do
  cp "BlogWiki.Poc.$part/bin/Debug/net48/BlogWiki.Poc.$part.dll" "$EXAMPLE/bin/"
done
cp "$SP_DLL" "$EXAMPLE/bin/"

# 3. Markup SharePoint serves from _layouts: the Pages application pages and WebParts' Scroller.js.
for page in BlogWiki.Poc.Pages/src/*.aspx; do
  if [ -f "$page" ]; then cp "$page" "$EXAMPLE/_layouts/WikiCategory/"; fi
done
if [ -f BlogWiki.Poc.WebParts/Scroller.js ]; then cp BlogWiki.Poc.WebParts/Scroller.js "$EXAMPLE/_layouts/1033/"; fi

# 4. The SQL Server stand-in on 127.0.0.1:1433 (stubs/SqlServer, built with the solution).
mono "$SQL_EXE" 1433 "$ROOT/BlogWiki.Poc.Common/BlogWiki.sql" > "$STATE/sqlserver.log" 2>&1 &
echo $! > "$STATE/sqlserver.pid"
i=0
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do
  i=$((i + 1))
  if [ $i -ge 60 ]; then echo "SQL Server stand-in did not listen on 1433; see $STATE/sqlserver.log" >&2; exit 1; fi
  sleep 0.5
done

# 5. fastcgi-mono-server4 serving this folder, and nginx in front of it.
fastcgi-mono-server4 /applications=/:"$EXAMPLE"/ /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$STATE/fastcgi.log" 2>&1 &
echo $! > "$STATE/fastcgi.pid"
nginx -c "$EXAMPLE/nginx.conf" -p "$STATE/"

# 6. Wait until the portal page answers a signed-in user (the first request compiles the site
#    and runs Global.asax, which creates the farm).
i=0
while :; do
  code=$(curl -s -o /dev/null -w '%{http_code}' -u 'BLOGWIKI\kim:x' --max-time 60 http://127.0.0.1:8080/ || true)
  [ "$code" = 200 ] && break
  i=$((i + 1))
  if [ $i -ge 60 ]; then
    echo "example site did not answer 200 (last: $code); see $STATE/fastcgi.log and http://127.0.0.1:8080/" >&2
    exit 1
  fi
  sleep 2
done
echo "example site up on http://127.0.0.1:8080/ (sign in as BLOGWIKI\\kim or BLOGWIKI\\lee, any password)"
