/*
 * Reads manifest text one line at a time, splitting each line at its first space into a key and a
 * value; recognised keys fill the fields, and unknown keys are skipped. The header marker line
 * only sets a flag, so it may appear on any line. After the loop, Parse checks the result as a
 * whole and returns either a filled Manifest or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Briberio {
    /// <summary>
    /// Parse returns null unless an "briberio-exe " line appears anywhere, base is set, a safe file
    /// is listed, chunk is positive and run is safe. Later keys override earlier ones.
    /// </summary>
    class Manifest {
        /// <summary>
        /// These defaults hold when a key is absent; Run and every file path must still pass Safe.
        /// </summary>
        public string Release = "?", Base, Run = "Briberio.exe";
        /// <summary>
        /// The default is 200 MiB, or 209,715,200 bytes.
        /// </summary>
        public long Chunk = 200L * 1024 * 1024;
        public string LauncherSha; public long LauncherSize;
        public string PartBase;
        /// <summary>
        /// PartMin stays at long.MaxValue and PartBase stays null unless a valid parts line is
        /// read.
        /// </summary>
        public long PartMin = long.MaxValue;
        public readonly List<Entry> Files = new List<Entry>();

        public static Manifest Parse(string text) {
            var m = new Manifest();
            bool ok = false;
            // Splitting on '\n' and then trimming '\r' lets both LF and CRLF text parse the same
            // way.
            foreach (string line in text.Split('\n')) {
                string s = line.TrimEnd('\r');
                if (s.StartsWith("briberio-exe ")) { ok = true; continue; }
                int sp = s.IndexOf(' ');
                // A line with no space, or one that starts with a space, has no key and is
                // skipped.
                if (sp <= 0) continue;
                string key = s.Substring(0, sp), v = s.Substring(sp + 1);
                switch (key) {
                    case "release": m.Release = v; break;
                    case "chunk": m.Chunk = long.Parse(v, CultureInfo.InvariantCulture); break;
                    case "base": m.Base = v; break;
                    case "run": m.Run = v; break;
                    case "parts": {                                              // parts <depo adresi> <en küçük boyut>
                        string[] pf = v.Split(' ');
                        long pm;
                        // A malformed parts line is ignored rather than failing the parse.
                        // NumberStyles.None rejects signs and whitespace, so "-5" or " 5" leaves
                        // both fields unchanged.
                        if (pf.Length == 2 && (pf[0].StartsWith("https://") || pf[0].StartsWith("http://")) && long.TryParse(pf[1], NumberStyles.None, CultureInfo.InvariantCulture, out pm) && pm > 0) { m.PartBase = pf[0]; m.PartMin = pm; }
                        break; }
                    case "launcher": {
                        string[] lf = v.Split(' ');
                        m.LauncherSha = lf[0]; m.LauncherSize = long.Parse(lf[1], CultureInfo.InvariantCulture);
                        break; }
                    case "file": {
                        // At most three fields are taken, so a path keeps its spaces: "abc 10 My
                        // Files/a.txt" gives the path "My Files/a.txt". Entries with unsafe paths
                        // are dropped silently.
                        string[] f = v.Split(new[] { ' ' }, 3);
                        if (f.Length >= 3 && Safe(f[2])) m.Files.Add(new Entry { Sha = f[0], Size = long.Parse(f[1], CultureInfo.InvariantCulture), Path = f[2] });
                        break; }
                }
            }
            return ok && m.Base != null && m.Files.Count > 0 && m.Chunk > 0 && Safe(m.Run) ? m : null;
        }

        /// <summary>
        /// This rejects any "..", any colon (which covers drive letters such as "C:x"), and a
        /// leading slash or backslash, so only relative paths get through.
        /// </summary>
        static bool Safe(string p) { return p.Length > 0 && !p.Contains("..") && !p.Contains(":") && !p.StartsWith("/") && !p.StartsWith("\\"); }
    }
}
