#!/usr/bin/env bash
# Runs COMMAND with the stand-in internet services (stubs/cloud) in place of the real ones that
# ObviNex calls: builds the app and the stand-ins, makes a throwaway CA + server certificate that
# Mono trusts, writes a few Google Drive files, starts stubs/cloud as the HTTP(S) proxy, then runs
# COMMAND with http_proxy/https_proxy pointing at it.
#
#   bash stubs/with-stubs.sh COMMAND [ARGS...]
#
# Exported for COMMAND: http_proxy https_proxy HTTP_PROXY HTTPS_PROXY (the stand-in proxy),
# XDG_CONFIG_HOME (temp folder: Mono's trust store and the app's ApplicationData), MONO_IOMAP=all,
# OBVINEX_STUB_DRIVE (folder of Drive files, named by id: smallfile, bigfile),
# OBVINEX_LLAMA_SERVER (stand-in llama-server.exe), OBVINEX_STUB_LOG (the stand-in's request log),
# PATH with a folder of NAME.exe links (python.exe, gcc.exe, powershell.exe, taskkill.exe, …) for CodeRunner in front, NO_COLOR=1,
# MONO_CONFIG (Mono's config, with kernel32's GlobalMemoryStatusEx and GetSystemTimes mapped to stubs/kernel32).
# Set WITH_STUBS_KEEP=1 to keep the temp folder afterwards.
set -euo pipefail

if [ $# -eq 0 ]; then
    echo "usage: $0 COMMAND [ARGS...]" >&2
    exit 2
fi

cd "$(dirname "$(readlink -f "$0")")/.."
ROOT=$(pwd)

# ---- build (before any stand-in proxy is in the environment)
build() { dotnet build "$1" -nologo -v q -p:UseSharedCompilation=false; }
build src
build stubs/llama-server
build stubs/cloud
if [ -d tests/ObviNex.Tests ]; then build tests/ObviNex.Tests; fi
dotnet build-server shutdown >/dev/null 2>&1 || true

LLAMA="$ROOT/stubs/llama-server/bin/Debug/net48/llama-server.exe"
CLOUD="$ROOT/stubs/cloud/bin/Debug/net48/cloud.exe"

STUB_TMP=$(mktemp -d)
CLOUD_PID=
cleanup() {
    if [ -n "$CLOUD_PID" ]; then
        kill "$CLOUD_PID" 2>/dev/null || true
        wait "$CLOUD_PID" 2>/dev/null || true
    fi
    if [ "${WITH_STUBS_KEEP:-}" = 1 ]; then
        echo "with-stubs: kept $STUB_TMP" >&2
    else
        rm -rf "$STUB_TMP"
    fi
}
trap cleanup EXIT

# ---- certificates: a CA trusted by Mono through XDG_CONFIG_HOME, and a leaf for all stubbed hosts
(
    cd "$STUB_TMP"
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 30 -keyout ca.key -out ca.pem \
        -subj "/CN=ObviNex stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout leaf.key -out leaf.csr -subj "/CN=api.openai.com" 2>/dev/null
    cat > leaf.ext <<'EOF'
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:api.openai.com,DNS:api.anthropic.com,DNS:generativelanguage.googleapis.com,DNS:api.github.com,DNS:github.com,DNS:drive.google.com,DNS:drive.usercontent.google.com
EOF
    openssl x509 -req -sha256 -days 30 -in leaf.csr -CA ca.pem -CAkey ca.key -CAcreateserial \
        -extfile leaf.ext -out leaf.pem 2>/dev/null
    openssl pkcs12 -export -in leaf.pem -inkey leaf.key -certfile ca.pem -out leaf.pfx -passout pass:stub \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
    mkdir -p .mono/new-certs/Trust
    cp ca.pem ".mono/new-certs/Trust/$(openssl x509 -hash -noout -in ca.pem).0"
)

# ---- Drive files (file name = Drive id); both begin like a GGUF model file
DRIVE="$STUB_TMP/drive"
mkdir -p "$DRIVE"
gguf() { { printf 'GGUF\003\000\000\000'; head -c 16 /dev/zero; head -c "$2" /dev/urandom; } > "$DRIVE/$1"; }
gguf smallfile 200000
gguf bigfile 3145704   # 3 MiB in all: gets Drive's virus-scan page first

# ---- start the stand-in on a free port (the program binds port 0 and prints the one it got)
LOG="$STUB_TMP/cloud.log"
: >"$STUB_TMP/cloud.out"
mono "$CLOUD" 0 "$STUB_TMP/leaf.pfx" stub "$DRIVE" "$LLAMA" 1048576 >"$STUB_TMP/cloud.out" 2>"$LOG" &
CLOUD_PID=$!
PORT=
for _ in $(seq 1 150); do
    PORT=$(sed -n 's/^listening on 127\.0\.0\.1:\([0-9]*\)$/\1/p' "$STUB_TMP/cloud.out")
    [ -n "$PORT" ] && break
    if ! kill -0 "$CLOUD_PID" 2>/dev/null; then break; fi
    sleep 0.1
done
if [ -z "$PORT" ]; then
    echo "with-stubs: stubs/cloud did not start" >&2
    cat "$STUB_TMP/cloud.out" "$LOG" >&2
    exit 1
fi

# ---- kernel32: Mono maps every kernel32.dll entry to its own runtime, so a copy of its config sends
# the two calls that Sys makes to stubs/kernel32, built here with gcc.
gcc -shared -fPIC -O2 -o "$STUB_TMP/libkernel32.so" stubs/kernel32/kernel32.c
entry() { printf '\t\t<dllentry dll="%s" name="%s" target="%s"/>\n' "$STUB_TMP/libkernel32.so" "$1" "$1"; }
awk -v add="$(entry GlobalMemoryStatusEx; entry GetSystemTimes)" '{ print } /<dllmap dll="i:kernel32.dll">/ { print add }' \
    /etc/mono/config > "$STUB_TMP/mono-config"

# ---- PowerShell for CodeRunner's powershell.exe: the NuGet global tool, installed once into stubs/bin/
PWSH="$ROOT/stubs/bin/powershell/pwsh"
if [ ! -x "$PWSH" ]; then
    dotnet tool install --tool-path "$(dirname "$PWSH")" PowerShell --version 7.6.10 >/dev/null
fi

# ---- a Windows-style PATH for CodeRunner: it splits PATH at ';' and looks for NAME.exe, so a folder
# of NAME.exe links to this machine's interpreters and compilers goes first, before ';' and ':'
# (Mono and the shell split at ':' and still find everything else; CodeRunner passes powershell.exe
# bare to Process.Start, which Mono looks up in the ':' entries, so the folder stands there too).
WINPATH="$STUB_TMP/winpath"
mkdir -p "$WINPATH"
for pair in python:python3 node:node gcc:gcc g++:g++ java:java php:php ruby:ruby go:go; do
    exe=$(command -v "${pair#*:}" 2>/dev/null) || continue
    if [ "${pair%%:*}" = python ]; then exe=$("$exe" -c 'import sys; print(sys.executable)'); fi
    ln -s "$(readlink -f "$exe")" "$WINPATH/${pair%%:*}.exe"
done
ln -s "$PWSH" "$WINPATH/powershell.exe"
ln -s "$ROOT/stubs/taskkill/taskkill.sh" "$WINPATH/taskkill.exe"   # CodeRunner.KillTree's taskkill.exe
export PATH="$WINPATH;:$WINPATH:$PATH"
export NO_COLOR=1   # RunForm shows the output as it comes: pwsh writes its errors in ANSI colours otherwise

# ---- run COMMAND
unset no_proxy NO_PROXY
export http_proxy="http://127.0.0.1:$PORT" https_proxy="http://127.0.0.1:$PORT"
export HTTP_PROXY="$http_proxy" HTTPS_PROXY="$https_proxy"
export XDG_CONFIG_HOME="$STUB_TMP" MONO_IOMAP=all MONO_CONFIG="$STUB_TMP/mono-config"
export OBVINEX_STUB_DRIVE="$DRIVE" OBVINEX_LLAMA_SERVER="$LLAMA" OBVINEX_STUB_LOG="$LOG"

set +e
"$@"
RC=$?
set -e
if [ $RC -ne 0 ]; then
    echo "with-stubs: command exited with $RC; stand-in log tail ($LOG):" >&2
    tail -n 30 "$LOG" >&2
fi
exit $RC
