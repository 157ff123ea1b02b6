#!/bin/bash
# Makes ntfs.img.gz, the small NTFS volume the NTFS reader tests read. Needs root, FUSE and Debian's
# ntfs-3g and faketime (fixed timestamps, so the image comes out the same byte for byte). 4096-byte
# sectors, so its 4096-byte file records hold eight 512-byte fixup blocks. The tree:
#   /readme.txt                   1000 bytes
#   /docs/notes.txt               5000 bytes
#   /docs/2024/data.bin          70000 bytes
#   /docs/2024/small.txt           100 bytes (resident data)
#   /docs/2024/<150 x 'n'>.txt      10 bytes (its name crosses the end of the first fixup block)
#   /music/notes-link.txt         hard link to /docs/notes.txt
set -eu
data=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'cd /; mountpoint -q "$work/mnt" && fusermount -u "$work/mnt"; rm -rf "$work"' EXIT

truncate -s 2M "$work/ntfs.img"
mkntfs -F -q -Q -T -s 4096 -p 0 -H 0 -S 0 "$work/ntfs.img" 2>/dev/null
mkdir "$work/mnt"
LD_PRELOAD=$(echo /usr/lib/*/faketime/libfaketime.so.1) FAKETIME='2024-01-02 03:04:05' TZ=UTC ntfs-3g "$work/ntfs.img" "$work/mnt"
cd "$work/mnt"
mkdir -p docs/2024 music
yes readme | head -c 1000 > readme.txt
yes notes | head -c 5000 > docs/notes.txt
yes data | head -c 70000 > docs/2024/data.bin
yes small | head -c 100 > docs/2024/small.txt
yes long | head -c 10 > "docs/2024/$(printf 'n%.0s' $(seq 150)).txt"
ln docs/notes.txt music/notes-link.txt
cd /
fusermount -u "$work/mnt"
gzip -9 -n -c "$work/ntfs.img" > "$data/ntfs.img.gz"
