#!/bin/bash
# Starts the launcher as a user starts it, on this machine: builds it and the kernel32 stand-in,
# makes a sample game (calisma/oyun) once, publishes it to calisma/depo, serves that on
# 127.0.0.1:$PORT (8765 unless set; the server stays up for a launcher that restarts itself or
# hands over, stop it with: kill $(cat calisma/sunucu.pid)), then runs LorleVio.exe under mono
# with --liste pointing at it and the options given, under Xvfb when there is no display.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
port=${PORT:-8765} work=$top/calisma
mkdir -p "$work"
dotnet build -nologo -v q LorleVio.csproj > "$work/build.log" 2>&1 || { cat "$work/build.log"; exit 1; }
gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c
if [ ! -d "$work/oyun" ]; then
    mkdir -p "$work/oyun/Briberio_Data"
    mcs -out:"$work/oyun/Briberio.exe" stubs/Briberio.cs
    head -c 3000000 /dev/urandom > "$work/oyun/Briberio_Data/sharedassets0.assets"
    echo "Briberio" > "$work/oyun/Briberio_Data/app.info"
    echo "Briberio: a sample release for the stand-in server" > "$work/oyun/oku beni.txt"
fi
stubs/yayinla.sh "$work/oyun" "$work/depo" "http://127.0.0.1:$port" bin/LorleVio.exe
if ! (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; then
    setsid stubs/sunucu.sh "$work/depo" "$port" > "$work/sunucu.log" 2>&1 < /dev/null &
    echo $! > "$work/sunucu.pid"
    for i in $(seq 50); do (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break; sleep 0.1; done
fi
export LD_PRELOAD=$top/stubs/libkernel32.so
run=(mono bin/LorleVio.exe --liste "http://127.0.0.1:$port/latest.txt" "$@")
if [ -n "$DISPLAY" ]; then exec "${run[@]}"; else exec xvfb-run -a "${run[@]}"; fi
