#!/bin/sh
# Stand-in for Windows' taskkill.exe, in the one form CodeRunner calls: "taskkill /T /F /PID N"
# kills process N and every process below it (found with pgrep -P), at once with SIGKILL.
# stubs/with-stubs.sh links it as taskkill.exe into the PATH folder that Mono searches.
pid=
while [ $# -gt 0 ]; do
    if [ "$1" = /PID ]; then pid=$2; shift; fi
    shift
done
if [ -z "$pid" ]; then echo "taskkill: /PID N expected" >&2; exit 1; fi
tree() { echo "$1"; for c in $(pgrep -P "$1"); do tree "$c"; done; }
kill -9 $(tree "$pid")
