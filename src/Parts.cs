/*
 * Splits a file into content-defined pieces and reads a text list of such pieces. Cut runs a gear
 * hash over each piece, starting past its minimum length, and ends the piece where the masked hash
 * bits are all zero or where the maximum length is reached. It passes each piece's file offset,
 * length and SHA-256 hex to a callback. Parse checks a header and then one line per piece, giving
 * back a Table whose offsets are the running sums of the lengths. The header stores the mask as a
 * power of two, and Parse turns it into that value minus one, which is the form Cut takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Briberio {
    // İçerik tabanlı bölme (FastCDC-benzeri).
    static class Parts {
        /// <summary>
        /// Min is 65,536 bytes, Avg is 262,144 and Max is 1,048,576.
        /// </summary>
        public const int Min = 64 * 1024, Avg = 256 * 1024, Max = 1024 * 1024;
        /// <summary>
        /// The table is built once and comes from a fixed seed, so the same bytes always cut at the
        /// same places.
        /// </summary>
        static readonly uint[] Gear = MakeGear();

        static uint[] MakeGear() {                           // sabit tohumla deterministik tablo
            var g = new uint[256];
            uint x = 0x12345678;
            // Each entry is the next state of a shift-xor sequence.
            for (int i = 0; i < 256; i++) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; g[i] = x; }
            return g;
        }

        public class Table {
            public int Min, Max; public uint Mask;
            /// <summary>
            /// For example, Min 65536, header mask 262144 and Max 1048576 give the key
            /// "65536/262143/1048576", because it uses the stored mask.
            /// </summary>
            public string Key { get { return Min + "/" + Mask + "/" + Max; } }
            public readonly List<string> Sha = new List<string>();
            public readonly List<long> Off = new List<long>();
            public readonly List<int> Len = new List<int>();
        }

        // "briberio-parts 1 <min> <mask> <max> <total>" + her parça için "<sha> <len>".
        public static Table Parse(string text, long size) {
            var t = new Table();
            // expect is the running offset, and it ends as the sum of all piece lengths.
            long expect = 0; bool head = false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                // Blank lines are skipped anywhere, including the one left by a trailing newline.
                if (line.Length == 0) continue;
                string[] f = line.Split(' ');
                if (!head) {
                    long mask;
                    // The first non-blank line must be the version-1 header; anything else rejects
                    // the whole text.
                    if (f.Length < 6 || f[0] != "briberio-parts" || f[1] != "1") return null;
                    if (!int.TryParse(f[2], NumberStyles.None, inv, out t.Min) || !long.TryParse(f[3], NumberStyles.None, inv, out mask) || !int.TryParse(f[4], NumberStyles.None, inv, out t.Max)) return null;
                    // The total must match size digit for digit, Max is capped at 16 MiB, and the
                    // mask must be a power of two between 2 and 2^30; the test mask & (mask - 1)
                    // is zero only for powers of two.
                    if (f[5] != size.ToString(inv) || t.Min < 1 || t.Max < t.Min || t.Max > 16 << 20 || mask < 2 || mask > (1L << 30) || (mask & (mask - 1)) != 0) return null;
                    // A header mask of 262144 becomes 0x3FFFF, so a cut needs the low 18 hash bits
                    // to be zero.
                    t.Mask = (uint)(mask - 1);
                    head = true;
                } else {
                    int len;
                    // A 64-character field matches the hex length of a SHA-256 hash. Each length
                    // must be between 1 and Max.
                    if (f.Length != 2 || f[0].Length != 64 || !int.TryParse(f[1], NumberStyles.None, inv, out len) || len < 1 || len > t.Max) return null;
                    t.Sha.Add(f[0]); t.Off.Add(expect); t.Len.Add(len);
                    expect += len;
                }
            }
            // The lengths must add up exactly: pieces of 100, 200 and 50 are accepted only when
            // size is 350.
            return head && expect == size && t.Sha.Count > 0 ? t : null;
        }

        public static void Cut(string path, int min, uint mask, int max, Action<long, int, string> piece) {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            using (SHA256 sha = new SHA256CryptoServiceProvider()) {
                // The buffer is at least twice max and at least 8 MiB, so after a refill it holds
                // more than one maximum piece.
                byte[] buf = new byte[Math.Max(max * 2, 8 << 20)];
                int have = 0, cut = 0; long baseOff = 0; bool eof = false;
                while (true) {
                    // A refill happens when fewer than max bytes remain unconsumed. The tail
                    // slides to the front, and baseOff keeps the file offset of buf[0].
                    if (!eof && have - cut < max) {
                        Buffer.BlockCopy(buf, cut, buf, 0, have - cut);
                        baseOff += cut; have -= cut; cut = 0;
                        // Reading continues until the buffer is full or Read returns zero, which
                        // marks end of file.
                        while (have < buf.Length) { int r = fs.Read(buf, have, buf.Length - have); if (r <= 0) { eof = true; break; } have += r; }
                    }
                    // An empty file yields no pieces at all.
                    if (cut >= have) break;
                    // No piece is longer than max; the last one may be shorter than min.
                    int stop = Math.Min(have, cut + max), pos = stop;
                    uint x = 0;
                    // The hash starts only at cut + min, so no cut falls before min bytes unless
                    // the data ends first.
                    for (int i = cut + min; i < stop; i++) {
                        x = (x << 1) + Gear[buf[i]];
                        // pos = i + 1 keeps the matching byte in the current piece.
                        if ((x & mask) == 0) { pos = i + 1; break; }
                    }
                    // The callback gets the offset in the file, which is baseOff + cut, not the
                    // offset in the buffer.
                    piece(baseOff + cut, pos - cut, Updater.Hex(sha.ComputeHash(buf, cut, pos - cut)));
                    cut = pos;
                }
            }
        }
    }
}
