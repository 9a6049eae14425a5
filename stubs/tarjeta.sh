#!/bin/bash
# Stand-in for a real memory card, which is a device and is not rebuilt here: writes a blank card
# image that the library opens like a card. A partition table with one 0x2E partition from sector
# 2048, slice 0 marked with its label and slice count, and an empty directory in slice 0.
# Use: bash stubs/tarjeta.sh IMAGE [SLICES]   (4 slices when not given)
set -e
img=${1:?image path}; n=${2:-4}
# little-endian bytes of $1, $2 bytes long, as printf escapes
le() { local i; for ((i = 0; i < $2; i++)); do printf '\\x%02x' $((($1 >> 8 * i) & 255)); done; }
# writes printf text $2 at byte $1 of the image
pon() { printf "$2" | dd of="$img" bs=1 seek="$1" conv=notrunc status=none; }
rm -f "$img"
truncate -s $(((2048 + n * 16384) * 512)) "$img"
pon 450 '\x2e'
pon 454 "$(le 2048 4)$(le $((n * 16384)) 4)"
pon 510 '\x55\xaa'
s0=$((2048 * 512))
pon $((s0 + 28)) "$(le "$n" 2)"
pon $((s0 + 480)) 'CPMSLICESYSTEM          '
head -c $((64 * 512)) /dev/zero | tr '\0' '\345' | dd of="$img" bs=512 seek=2080 conv=notrunc status=none
