#!/usr/bin/env python3
# Writes the stand-in reference bundle beside this script: one BIN and one XDF for each code
# family, and manifest.json with their sizes and SHA-256 hashes. The BINs are not firmware: they
# hold seeded filler bytes, with only what Library checks put in place: the family's checksum
# anchors, the 5A A5 trailer at F7FE, a checksum word at F7FC that brings the big-endian word sum
# over 1800-F7FF to AA55, and the same populated boot block at F800 in both.
# Run: python3 src/bundle/make.py
import hashlib, json, os

ANCHORS = {
    "early": {0x5358: "ccf7ff16a489", 0xA489: "4df080165fa47c0ddece180087c7e3003431b7c6841f8c1000b7c62603165fa408082705be0dde23e5b7c6c6008daa552702c6ff"},
    "late": {0x4B65: "ccf7ff16971d", 0x971D: "4df0801656b17c0e62ce180087c7e3003431b7c6841f8c1000b7c626031656b108082705be0e6223e5b7c6c6008daa552702c6ff"},
}
# family: (bin_size, base_address); early covers the 65,536-byte layout, late the 59,392-byte one.
LAYOUT = {"early": (0x10000, 0), "late": (0xE800, 0x1800)}
MAP, PATCH = 0x6000, 0xC000  # CPU addresses: a 16x16 8-bit map below 8000, a 4-byte patch above

def filler(seed, n):
    out = b""
    while len(out) < n:
        out += hashlib.sha256(seed + len(out).to_bytes(4, "big")).digest()
    return bytearray(out[:n])

def image(family):
    cpu = bytearray(b"\xff" * 0x10000)
    cpu[0x1800:0xF800] = filler(family.encode(), 0xE000)
    cpu[0xF800:] = filler(b"boot", 0x800)
    for address, data in ANCHORS[family].items():
        cpu[address:address + len(data) // 2] = bytes.fromhex(data)
    cpu[0xF7FE:0xF800] = b"\x5a\xa5"
    cpu[0xF7FC:0xF7FE] = b"\x00\x00"
    total = sum((cpu[i] << 8) + cpu[i + 1] for i in range(0x1800, 0xF800, 2))
    cpu[0xF7FC:0xF7FE] = ((0xAA55 - total) & 0xFFFF).to_bytes(2, "big")
    size, base = LAYOUT[family]
    return bytes(cpu[0x10000 - size:])

def xdf(family, data):
    base = LAYOUT[family][1]
    before = data[PATCH - base:PATCH - base + 4].hex()
    after = bytes(b ^ 0xFF for b in data[PATCH - base:PATCH - base + 4]).hex()
    return f"""<?xml version="1.0" encoding="utf-8"?>
<XDFFORMAT version="1.70">
  <XDFHEADER>
    <deftitle>Stand-in {family} reference</deftitle>
    <BASEOFFSET offset="0" subtract="0" />
  </XDFHEADER>
  <XDFTABLE uniqueid="0x1">
    <title>Stand-in map</title>
    <XDFAXIS id="z">
      <EMBEDDEDDATA mmedaddress="0x{MAP - base:X}" mmedelementsizebits="8" mmedrowcount="16" mmedcolcount="16" />
    </XDFAXIS>
  </XDFTABLE>
  <XDFPATCH uniqueid="0x2">
    <title>Stand-in patch</title>
    <XDFPATCHENTRY address="0x{PATCH - base:X}" datasize="4" basedata="{before}" patchdata="{after}" />
  </XDFPATCH>
</XDFFORMAT>
""".encode()

root = os.path.dirname(os.path.abspath(__file__))
definitions = []
for family in LAYOUT:
    data = image(family)
    definition = xdf(family, data)
    for path, content in ((f"bins/{family}.bin", data), (f"xdfs/{family}.xdf", definition)):
        os.makedirs(os.path.join(root, os.path.dirname(path)), exist_ok=True)
        with open(os.path.join(root, path), "wb") as f:
            f.write(content)
    definitions.append({"id": f"standin-{family}", "label": f"Stand-in {family} reference", "variant": "stand-in, not firmware",
                        "bin_file": f"bins/{family}.bin", "file": f"xdfs/{family}.xdf",
                        "bin_sha256": hashlib.sha256(data).hexdigest(), "xdf_sha256": hashlib.sha256(definition).hexdigest(),
                        "code_family": family, "bin_size": LAYOUT[family][0], "base_address": LAYOUT[family][1]})
with open(os.path.join(root, "manifest.json"), "w") as f:
    json.dump({"schema_version": 1, "definitions": definitions}, f, indent=2)
    f.write("\n")
