#!/usr/bin/env python3
# Reads the serialized file descriptor that a protoc-generated *Reflection.cs holds and writes it
# as a one-file FileDescriptorSet, so protoc can generate the matching classes from it.
# usage: descriptor.py REFLECTION.cs OUT.pb
import base64, re, sys

src = open(sys.argv[1], encoding='utf-8').read()
m = re.search(r'FromBase64String\(\s*string\.Concat\((.*?)\)\);', src, re.S)
data = base64.b64decode(''.join(re.findall(r'"([^"]*)"', m.group(1))))
n, size = len(data), b''
while True:
    b, n = n & 0x7f, n >> 7
    size += bytes([b | 0x80]) if n else bytes([b])
    if not n:
        break
open(sys.argv[2], 'wb').write(b'\x0a' + size + data)
