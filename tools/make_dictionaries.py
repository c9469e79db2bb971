#!/usr/bin/env python3
"""Make src/Dictionaries/<Language>.Dictionary.compr for DoDaWord.

Sources (Debian word-list packages, installed under /usr/share/dict):
  English  <- american-english  (package wamerican, UTF-8)
  German   <- ngerman           (package wngerman,  UTF-8)
  Spanish  <- spanish           (package wspanish,  UTF-8)
  Swedish  <- swedish           (package wswedish,  ISO-8859-1)

Each output is gzip of a UTF-8 text (read by Common/Model/Dictionary.cs):
  line 1: <letters><l n="CHARCODE" c="COUNT"/>...</letters>  (letter frequencies)
  then one word a line, '\n'-terminated, sorted in ordinal (code point) order,
  the order of MyStringComparer, which the byte-offset binary search relies on.
Word rule: 2..15 chars, every char a lowercase letter (isalpha() and islower()),
no duplicates; words with any other char or any capital are dropped, except
German, where each word is lowercased first (nouns are capitalised there).
Usage: python3 tools/make_dictionaries.py   (run from anywhere)
"""
import collections, gzip, os

SOURCES = [  # (name, file, encoding, lowercase first)
    ("English", "/usr/share/dict/american-english", "utf-8", False),
    ("German", "/usr/share/dict/ngerman", "utf-8", True),
    ("Spanish", "/usr/share/dict/spanish", "utf-8", False),
    ("Swedish", "/usr/share/dict/swedish", "latin-1", False),
]
OUT_DIR = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "Dictionaries")


def ok(word):
    # ord < 0x10000: one UTF-16 char per letter, so C#'s comparison matches ours
    return 2 <= len(word) <= 15 and all(c.isalpha() and c.islower() and ord(c) < 0x10000 for c in word)


def contains(data, word):
    """Python copy of Dictionary.ContainsWordHelper (seek, skip to '\\n', read line)."""
    lo, hi = 0, len(data) - 1
    while hi - lo > 1:
        mid = lo + (hi - lo) // 2
        start = data.find(b"\n", mid) + 1
        end = data.find(b"\n", start)
        if start == 0 or end < 0:
            return False
        line = data[start:end].decode("utf-8")
        if word == line:
            return True
        lo, hi = (mid, hi) if word > line else (lo, mid)
    return False


def main():
    os.makedirs(OUT_DIR, exist_ok=True)
    for name, path, enc, lower in SOURCES:
        with open(path, encoding=enc) as f:
            raw = (line.strip() for line in f)
            words = sorted({w for w in ((x.lower() if lower else x) for x in raw) if ok(w)})
        counts = collections.Counter(c for w in words for c in w)
        header = "<letters>" + "".join('<l n="%d" c="%d"/>' % (ord(c), counts[c]) for c in sorted(counts)) + "</letters>"
        data = (header + "\n" + "".join(w + "\n" for w in words)).encode("utf-8")
        # check: every word is found by the game's binary search, a non-word is not
        assert all(contains(data, w) for w in words), name
        assert not contains(data, "qqqzzz"), name
        out = os.path.join(OUT_DIR, name + ".Dictionary.compr")
        with open(out, "wb") as f:
            f.write(gzip.compress(data, 9, mtime=0))
        print("%-8s %7d words, %2d letters -> %s (%d bytes)" % (name, len(words), len(counts), os.path.relpath(out), os.path.getsize(out)))


if __name__ == "__main__":
    main()
