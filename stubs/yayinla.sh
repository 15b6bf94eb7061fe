#!/bin/bash
# Stand-in for the release server's publisher: writes a store folder that the launcher reads.
#   yayinla.sh GAME STORE URL [LAUNCHER]      (URL: the address that STORE is served at)
# STORE/latest.txt       the release list, in the form Manifest.Parse reads
# STORE/c/SHA/0, 1, ...  every file in chunks of CHUNK bytes, as Fetch and GetRange ask for them
# STORE/p/SHA            the part table of each file of PARTMIN bytes or more, by LorleVio.exe --parca
# RELEASE names the release; LORLEVIO is the launcher that cuts the part tables.
set -e
game=$1 store=$2 url=$3 launcher=$4
exe=${LORLEVIO:-$(dirname "$0")/../bin/LorleVio.exe}
chunk=${CHUNK:-1048576} partmin=${PARTMIN:-1048576}
mkdir -p "$store/c" "$store/p"

# put FILE: stores its chunks and part table, and prints "SHA SIZE"
put() {
    local sha size i
    sha=$(sha256sum "$1" | cut -d' ' -f1) size=$(stat -c %s "$1")
    mkdir -p "$store/c/$sha"
    for ((i = 0; i * chunk < size; i++)); do dd if="$1" of="$store/c/$sha/$i" bs="$chunk" skip=$i count=1 status=none; done
    if [ "$size" -ge "$partmin" ]; then mono "$exe" --parca "$1" "$store/p/$sha"; fi
    echo "$sha $size"
}

{
    printf 'briberio-exe 1\nrelease %s\nbase %s/c/\nchunk %s\nparts %s/p/ %s\n' "${RELEASE:-v1}" "$url" "$chunk" "$url" "$partmin"
    if [ -n "$launcher" ]; then echo "launcher $(put "$launcher")"; fi
    (cd "$game" && find . -type f | sed 's|^\./||' | sort) | while IFS= read -r f; do echo "file $(put "$game/$f") $f"; done
} > "$store/latest.txt.yeni"
# Moved into place whole, so that a launcher never reads half a list.
mv "$store/latest.txt.yeni" "$store/latest.txt"
