#!/bin/bash
# Stops what example/start.sh started: nginx, fastcgi-mono-server4 and the SQL Server stand-in (by their pids).
STATE=${BLOGWIKI_STATE:-/tmp/blogwiki-example}
for name in nginx fastcgi sqlserver; do
  pidfile="$STATE/$name.pid"
  if [ -f "$pidfile" ]; then
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null && echo "stopped $name ($pid)"
    # give it a moment, then make sure
    n=0; while kill -0 "$pid" 2>/dev/null && [ $n -lt 20 ]; do sleep 0.25; n=$((n + 1)); done
    kill -9 "$pid" 2>/dev/null || true
    rm -f "$pidfile"
  fi
done
