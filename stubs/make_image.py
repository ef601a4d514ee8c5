#!/usr/bin/env python3
"""Stand-in for the game's memory: writes the memory image that the kernel32 stand-in serves.

Usage: make_image.py SPEC IMAGE

The image is addressed by module offset (RVA). It starts with a PE header whose two sections map
file offsets to the addresses SkillTables and StatTables check (raw + 0x1000 below 0x700000,
raw + 0x1C00 from there), and its 50 roster slots start empty (byte 1 = 0xFF). Each SPEC line then
writes values ('#' starts a comment), and the roster is copied to its two mirrors, as the game keeps it:
    <offset> u8|u16|u24|u32 <value>     one little-endian value
    <offset> bytes <hex> <hex> ...       raw bytes
Offsets and values take Python integer syntax (0x... for hex).
"""
import struct
import sys

SIZE = 0x2F00000
ROSTER, STRIDE, COUNT = 0x11A7D10, 600, 50
MIRRORS = [0x02C82198, 0x02E80968]
SECTIONS = [(0x400, 0x6FFC00, 0x1400), (0x700000, 0x200000, 0x701C00)]  # raw, size, rva


def header(image):
    image[0:2] = b"MZ"
    struct.pack_into("<I", image, 0x3C, 0x80)
    image[0x80:0x84] = b"PE\0\0"
    struct.pack_into("<HHIIIHH", image, 0x84, 0x8664, len(SECTIONS), 0, 0, 0, 0xF0, 0x22)
    table = 0x80 + 24 + 0xF0
    for index, (raw, size, rva) in enumerate(SECTIONS):
        struct.pack_into("<8sIIII", image, table + index * 40, b".data%d" % index, size, rva, size, raw)


def main(spec, output):
    image = bytearray(SIZE)
    header(image)
    for slot in range(COUNT):
        image[ROSTER + slot * STRIDE + 1] = 0xFF
    widths = {"u8": 1, "u16": 2, "u24": 3, "u32": 4}
    for number, line in enumerate(open(spec, encoding="utf-8"), 1):
        words = line.split("#", 1)[0].split()
        if not words:
            continue
        offset, kind, values = int(words[0], 0), words[1], words[2:]
        if kind in widths:
            data = int(values[0], 0).to_bytes(widths[kind], "little")
        elif kind == "bytes":
            data = bytes(int(value, 16) for value in values)
        else:
            sys.exit(f"{spec}:{number}: unknown kind {kind!r}")
        if offset < 0 or offset + len(data) > SIZE:
            sys.exit(f"{spec}:{number}: offset outside the image")
        image[offset:offset + len(data)] = data
    for mirror in MIRRORS:
        image[mirror:mirror + STRIDE * COUNT] = image[ROSTER:ROSTER + STRIDE * COUNT]
    with open(output, "wb") as file:
        file.write(image)


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit(__doc__)
    main(sys.argv[1], sys.argv[2])
