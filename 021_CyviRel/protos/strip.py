#!/usr/bin/env python3
# Post-processes protoc's C# output for the parts whose descriptor holders or some message
# classes already exist in the tree: drops the named top-level types (so each class stands once),
# optionally drops only the Descriptor property/field of a holder that exists as an empty partial,
# and applies the tree's own spelling (MFiles -> CyviRel) outside string literals.
# usage: strip.py IN OUT [-Type ...] [=Holder ...]
import re, sys

src, dst, args = sys.argv[1], sys.argv[2], sys.argv[3:]
drop = {a[1:] for a in args if a.startswith('-')}
holders = {a[1:] for a in args if a.startswith('=')}
lines = open(src, encoding='utf-8').read().split('\n')
decl = re.compile(r'^  (?:public|internal) (?:static |sealed |abstract )*(?:partial )?(?:class|enum) (\w+)')
out, i = [], 0
while i < len(lines):
    m = decl.match(lines[i])
    if m and m.group(1) in drop:
        while out and (out[-1].startswith('  [') or out[-1].startswith('  ///')):
            out.pop()
        while lines[i] != '  }':
            i += 1
        i += 1
        continue
    if m and m.group(1) in holders:
        out.append(lines[i]); i += 1
        while lines[i] != '  }':
            l = lines[i]
            if l.strip().startswith('public static pbr::FileDescriptor Descriptor'):
                while lines[i].strip() != '}':
                    i += 1
                i += 1
                continue
            if l.strip() == 'private static pbr::FileDescriptor descriptor;':
                i += 1
                continue
            if l.strip().startswith('/// <summary>File descriptor for'):
                i += 1
                continue
            out.append(l); i += 1
        continue
    out.append(lines[i]); i += 1

def spell(part):
    return part.replace('MFiles', 'CyviRel').replace('Mfiles', 'Cyvirel')

res = []
for l in out:
    pieces = re.split(r'("(?:[^"\\]|\\.)*")', l)
    res.append(''.join(p if p.startswith('"') else spell(p) for p in pieces))
open(dst, 'w', encoding='utf-8').write('\n'.join(res))
