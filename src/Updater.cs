/*
 * Brings the game folder in line with a release list fetched from ListUrl, and reports progress
 * through fields that another thread reads. Run opens the folder and the log, then RunInner reads
 * the list, may swap in a new launcher, and checks each listed file against its expected hash.
 * Files that are wrong are filled in one of three ways: by reusing identical bytes found under
 * another name, by rebuilding them from pieces already on disk, or by a full download. Files the
 * release dropped are then deleted. A state file in .briberio records each path's hash, size and
 * write time, so unchanged files are not hashed again. During downloads, Done and Total are shared
 * with worker threads and changed through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Briberio
{
    // Checks the release, rebuilds changed files from the local copy, and downloads what is
    // left. Runs on its own thread; the form reads Phase, Done, Total and Status.
    internal class Updater
    {
        /// <summary>
        /// Phase moves from Idle to Checking, then Hashing (entered again by PlanPieces), then
        /// Downloading. It ends at Ready, Failed, Offline or Restarting.
        /// </summary>
        public const int Idle = 0, Checking = 1, Hashing = 2, Downloading = 3, Ready = 4, Failed = 5, Offline = 6, Restarting = 7;

        /// <summary>
        /// Every relative path goes through Full against this folder, and the log and the .briberio
        /// state live under it.
        /// </summary>
        public string Dir;         // the game folder, which is where the launcher lives
        /// <summary>
        /// RunInner and SizeOf add a t= query with the current ticks to this URL; a file: URL is
        /// read from disk with the query cut off.
        /// </summary>
        public string ListUrl;
        /// <summary>
        /// SelfUpdate hashes this file against the list's launcher hash and, when they differ,
        /// swaps it for the downloaded one.
        /// </summary>
        public string Me;          // the running launcher
        /// <summary>
        /// Passed, quoted by Install.Quote, to the launcher that SelfUpdate starts.
        /// </summary>
        public string[] Args;
        public bool NoSelfUpdate;  // the updater's own copy has nothing to do with the running launcher
        public bool Echo;          // also write to the console, for a launch without the form

        /// <summary>
        /// Volatile so the form sees each phase change without a lock.
        /// </summary>
        public volatile int Phase = Idle;
        /// <summary>
        /// Counts files while hashing and planning, and bytes while downloading. Download threads
        /// change it only through Interlocked, and they subtract their bytes again when an attempt
        /// fails.
        /// </summary>
        public long Done;
        /// <summary>
        /// Holds a file count or a byte total to match Done. It is raised during the download when
        /// a piece plan falls back to the whole file or a local piece has gone.
        /// </summary>
        public long Total;
        /// <summary>
        /// Set from whether RunFile exists when the run ends offline or in an exception; set false
        /// on a download or disk-space failure.
        /// </summary>
        public volatile bool CanPlay;    // what is on disk is enough to play the old release
        /// <summary>
        /// Set by Describe when a download failed on a file another process holds.
        /// </summary>
        public volatile bool GameLocked; // files held by a running game

        /// <summary>
        /// Stays empty until a release list has been parsed.
        /// </summary>
        public string Release = "";
        /// <summary>
        /// Keeps this default until the list names the run file; the offline and error paths test
        /// it on disk to decide CanPlay.
        /// </summary>
        public string RunFile = "Briberio.exe";

        /// <summary>
        /// Opened by Run on its first call and kept for later calls; each new updater truncates the
        /// log file.
        /// </summary>
        private StreamWriter log;

        // the path of rel in the game folder; rel has to name something inside it
        string Full(string rel)
        {
            // Path.Combine gives the joined path, and GetFullPath below resolves it before the
            // containment test. An empty Dir falls back to the current folder as the root.
            string path = Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar));
            string root = Path.GetFullPath(string.IsNullOrEmpty(Dir) ? "." : Dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The root gets a trailing separator so that a sibling folder such as "Game2" does not
            // pass as inside "Game". A .. in rel is resolved by GetFullPath before the test.
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException(Program.T("Oyun klasörünün dışında bir yol: ", "A path outside the game folder: ") + rel);
            // The unresolved combined path is returned; only the test uses the resolved form.
            return path;
        }

        public void Log(string s)
        {
            // Download workers and the run thread log at once, so each line is written and flushed
            // whole under this lock.
            lock (this)
            {
                // Each line is flushed so the log is complete even if the process dies; write
                // errors are swallowed so logging can never stop a run.
                try { if (log != null) { log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s); log.Flush(); } } catch { }
                if (Echo) try { Console.WriteLine(s); } catch { }
            }
        }

        /// <summary>
        /// 16 × 1048576 = 16,777,216 bytes; Assemble stops extending a run of needed pieces before
        /// it would pass this.
        /// </summary>
        const int RunMax = 16 * 1048576; // the most bytes asked for in one run of pieces

        /// <summary>
        /// Workers add finished files to the shared state dictionary under this lock, and the final
        /// save after they join takes it too.
        /// </summary>
        readonly object stateLock = new object(); // the one writer of .briberio\dosyalar.txt during the run
        public volatile string Status = "";       // read by the form while the run thread sets it

        /// <summary>
        /// Returns true when the game is ready, or when the server is unreachable but the run file
        /// is on disk. Returns false on failure and after a launcher restart. Status always carries
        /// a message by the end.
        /// </summary>
        public bool Run()
        {
            // Cleared first so that a retry does not show flags left by the last run.
            CanPlay = false;
            GameLocked = false;
            try
            {
                Directory.CreateDirectory(Dir);
                Directory.CreateDirectory(Path.Combine(Dir, ".briberio"));
                // The log opens only after the folder exists; a failure here ends the run before
                // anything is logged.
                if (log == null) log = new StreamWriter(Path.Combine(Dir, "baslatici_kayit.txt"), false, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Phase = Failed;
                Status = Program.T("Oyun klasörüne yazılamıyor: ", "Cannot write to the game folder: ") + ex.Message;
                return false;
            }
            Log("Briberio Başlatıcı " + Program.Version + ", folder " + Dir);
            try { return RunInner(); }
            catch (Exception ex)
            {
                Log("error: " + ex);
                Phase = Failed;
                Status = Program.T("Bir sorun çıktı: ", "Something went wrong: ") + ex.Message;
                // After an unexpected error, play is offered only if the run file exists.
                CanPlay = File.Exists(Full(RunFile));
                return false;
            }
        }

        bool RunInner()
        {
            // The check runs before any network use, because nothing the list names could run on a
            // 32-bit system.
            if (!Environment.Is64BitOperatingSystem)
            {
                Log("32-bit Windows: the game cannot run here");
                Phase = Failed;
                Status = Program.T("Bu bilgisayarda 32 bit Windows var. Briberio 64 bit Windows 10/11 ister.", "This computer runs 32-bit Windows. Briberio needs 64-bit Windows 10/11.");
                CanPlay = false;
                return false;
            }
            // ----------------- the release list -----------------
            Phase = Checking;
            Status = Program.T("Güncelleme denetleniyor...", "Checking for updates...");
            string text;
            // The tick count makes each request URL unique, so no cache between here and the
            // server can answer with an older list.
            try { text = GetText(ListUrl + (ListUrl.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks); }
            catch (Exception ex)
            {
                Log("list: " + ex.Message);
                // An unreachable server is not a failure when a run file exists: Phase becomes
                // Offline and the result is true, so the old version can be played.
                bool has = File.Exists(Full(RunFile));
                CanPlay = has;
                Phase = has ? Offline : Failed;
                Status = has ? Program.T("Sunucuya ulaşılamadı: elindeki sürümle oynayabilirsin.", "Could not reach the server: you can play the version you have.")
                             : Program.T("Sunucuya ulaşılamadı. İnternetini kontrol edip TEKRAR DENE.", "Could not reach the server. Check your connection and TRY AGAIN.");
                return has;
            }
            // A list Manifest.Parse cannot read gives null and is turned into an exception for Run
            // to report.
            var m = Manifest.Parse(text);
            if (m == null) throw new IOException(Program.T("Sürüm listesi okunamadı", "The release list could not be read"));
            // Every listed path goes through Full before anything is written, so one path outside
            // the folder stops the whole run with nothing changed.
            foreach (Entry e in m.Files) Full(e.Path);
            if (m.Run != null) Full(m.Run);
            Release = m.Release;
            RunFile = m.Run;
            Log("release " + m.Release + ", " + m.Files.Count + " files");

            // SelfUpdate returns true only after it has started the new launcher; this run then
            // stops, leaving the rest to that process.
            if (!NoSelfUpdate && m.LauncherSha != null && SelfUpdate(m)) { Phase = Restarting; return false; }

            // ----------------- what is already there -----------------
            Phase = Hashing;
            // Keys are relative paths compared without case; each value is the hash, size and
            // write ticks as invariant strings.
            var state = LoadState();   // path -> sha, size, ticks
            var need = new List<Entry>();
            long needBytes = 0;
            // Progress in this pass counts files, one per entry.
            Total = m.Files.Count;
            Done = 0;

            foreach (Entry e in m.Files)
            {
                Status = Program.T("Dosyalar denetleniyor...", "Checking files...");
                string path = Full(e.Path);
                var fi = new FileInfo(path);
                // A missing file is needed at its full size, with no hashing.
                if (!fi.Exists) { need.Add(e); needBytes += e.Size; Done++; continue; }
                string sha;
                string[] old;
                // The recorded hash is trusted only when both size and write ticks still match.
                // For example, a file recorded at 1000 bytes that now has new ticks is hashed
                // again, and its new record replaces the old one.
                if (state.TryGetValue(e.Path, out old) && old[1] == fi.Length.ToString(CultureInfo.InvariantCulture)
                    && old[2] == fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)) sha = old[0];
                else { sha = HashFile(path); state[e.Path] = new string[] { sha, fi.Length.ToString(CultureInfo.InvariantCulture), fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) }; }
                // Both hash and size must match the entry, or the file is downloaded or rebuilt.
                if (sha != e.Sha || fi.Length != e.Size) { need.Add(e); needBytes += e.Size; }
                Done++;
            }

            // Runs only when something is needed; reused files leave the need list and no longer
            // count toward the download total.
            if (need.Count > 0)
            {
                // the same bytes may already be here under another name (another entry, or
                // the name of an older release): moved into place when nothing else claims
                // them, copied when something does, and only when they still hash right
                var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Entry e in m.Files) claimed.Add(e.Path);
                // Maps each recorded hash to the first path the state lists for it; these are
                // places the same bytes may already sit.
                var bySha = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string[]> kv in state)
                    if (!bySha.ContainsKey(kv.Value[0])) bySha[kv.Value[0]] = kv.Key;
                int reused = 0;
                long reusedBytes = 0;
                foreach (Entry e in new List<Entry>(need))
                {
                    string from;
                    // When no other path holds the hash, the name from an older release is tried.
                    // That file is hashed in full here before it is used.
                    if (!bySha.TryGetValue(e.Sha, out from) || string.Equals(from, e.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        string alt = AltOf(e.Path);
                        if (alt == null || !File.Exists(Full(alt)) || new FileInfo(Full(alt)).Length != e.Size || HashFile(Full(alt)) != e.Sha) continue;
                        from = alt;
                    }
                    try
                    {
                        var src = new FileInfo(Full(from));
                        // The source must still exist at the expected size, or it is skipped and
                        // the entry stays needed.
                        if (!src.Exists || src.Length != e.Size) continue;
                        string[] known;
                        // A state entry with changed ticks means the source was touched since it
                        // was hashed, so it is hashed again. A source with no state entry came
                        // from AltOf and was hashed above.
                        if (state.TryGetValue(from, out known) && known[2] != src.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)
                            && HashFile(Full(from)) != e.Sha) continue;
                        string target = Full(e.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Replace with no source clears the read-only flag and deletes the wrong
                        // file at the target, so the move or copy below can create it.
                        Replace(null, target);
                        // A path the release still lists must keep its bytes, so it is copied. Any
                        // other path, such as an old-release name, is moved.
                        bool move = !claimed.Contains(from);
                        if (move) File.Move(Full(from), target); else File.Copy(Full(from), target);
                        var placed = new FileInfo(target);
                        state[e.Path] = new string[] { e.Sha, placed.Length.ToString(CultureInfo.InvariantCulture), placed.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) };
                        // After a move the old path is gone from the state, and later entries with
                        // the same hash find the bytes at the new path; that path is claimed, so
                        // they copy.
                        if (move) { state.Remove(from); bySha[e.Sha] = e.Path; }
                        need.Remove(e);
                        needBytes -= e.Size;
                        reused++;
                        reusedBytes += e.Size;
                    }
                    catch (Exception ex) { Log("could not reuse " + from + " for " + e.Path + ": " + ex.Message); }
                }
                if (reused > 0) Log(reused + " files (" + (reusedBytes / 1048576) + " MB) already here under another name: moved or copied, not downloaded");
            }
            // Saved before any download, so the hashing done so far is not repeated if the run
            // stops.
            SaveState(state);

            var plans = new Dictionary<Entry, Plan>();
            // Piece planning happens only when the list gives a piece table base; it lowers
            // needBytes by what is found locally.
            if (need.Count > 0 && m.PartBase != null) needBytes = PlanPieces(m, need, state, plans, needBytes);
            Log(need.Count + " files to download, " + (needBytes / 1048576) + " MB");

            // a file that is already there is rebuilt beside itself in a temporary file: the
            // three largest of them may exist at once, on top of what is downloaded
            if (need.Count > 0)
            {
                // Worked example: a new 500 MB file adds 500. A 300 MB file growing to 400 MB adds
                // 100. A 200 MB file of the same size adds 0. The two existing files then add
                // their sizes, 400 + 200, as temporary copies, and 100 MB of margin is added, so
                // the total is 1300 MB.
                long freeNeed = 0;
                var sizes = new List<long>();
                foreach (Entry e in need)
                {
                    FileInfo here = new FileInfo(Full(e.Path));
                    if (here.Exists) { freeNeed += Math.Max(0, e.Size - here.Length); sizes.Add(e.Size); }
                    else freeNeed += e.Size;
                }
                sizes.Sort(delegate(long x, long y) { return y.CompareTo(x); });
                for (int i = 0; i < Math.Min(3, sizes.Count); i++) freeNeed += sizes[i];
                freeNeed += 100L * 1048576;
                // A negative result means the free space is unknown, and the check is skipped.
                long free = Install.FreeAt(Dir);
                Log("disk: " + (freeNeed / 1048576) + " MB wanted, " + (free >= 0 ? (free / 1048576).ToString() : "?") + " MB free");
                if (free >= 0 && free < freeNeed)
                {
                    Phase = Failed; CanPlay = false;
                    Status = Program.T("Diskte yer yok: " + Gb(freeNeed) + " GB gerekli, " + Gb(free) + " GB boş. Yer açıp TEKRAR DENE.",
                                       "Not enough disk space: " + Gb(freeNeed) + " GB needed, " + Gb(free) + " GB free. Make room, then TRY AGAIN.");
                    return false;
                }
            }

            // ----------------- the download -----------------
            if (need.Count > 0)
            {
                Phase = Downloading;
                Total = needBytes;
                Interlocked.Exchange(ref Done, 0);
                Status = Program.T("İndiriliyor...", "Downloading...");
                // Largest files first, so the longest downloads start early and the threads finish
                // closer together.
                need.Sort(delegate(Entry a, Entry b) { return b.Size.CompareTo(a.Size); });
                var queue = new Queue<Entry>(need);
                string error = null;
                var ths = new List<Thread>();
                // There are never more threads than files, and never more than three.
                int workers = Math.Min(3, need.Count);
                for (int w = 0; w < workers; w++)
                {
                    Thread th = new Thread(delegate()
                    {
                        for (;;)
                        {
                            Entry e;
                            lock (queue)
                            {
                                // The error check under the queue lock makes the other workers
                                // stop taking new files once any file has failed.
                                if (queue.Count == 0 || error != null) break;
                                e = queue.Dequeue();
                            }
                            try
                            {
                                string target = Full(e.Path);
                                Plan plan;
                                if (plans.TryGetValue(e, out plan))
                                {
                                    // When the rebuild fails for any reason but a locked file, the
                                    // whole file is fetched instead. Total grows by the bytes the
                                    // plan had expected to find locally. A locked file goes on to
                                    // the outer catch so Describe can report the running game.
                                    try { Assemble(m, e, target, plan); }
                                    catch (Exception ex) when (!Locked(ex))
                                    {
                                        Log("pieces of " + e.Path + " did not work (" + ex.Message + "): the whole file");
                                        Interlocked.Add(ref Total, e.Size - plan.Download);
                                        Fetch(m, e, target);
                                    }
                                }
                                else Fetch(m, e, target);
                                FileInfo fi = new FileInfo(target);
                                // The size and ticks are read from the placed file, so the next
                                // run takes the hash from the state without hashing again.
                                lock (stateLock) state[e.Path] = new string[] { e.Sha, fi.Length.ToString(CultureInfo.InvariantCulture), fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) };
                                Log("ok " + e.Path);
                            }
                            catch (Exception ex)
                            {
                                Log("FAIL " + e.Path + ": " + ex.Message);
                                // Only the first error is kept; it becomes Status after the
                                // threads join.
                                lock (queue) { if (error == null) error = Describe(ex); }
                            }
                        }
                    });
                    th.IsBackground = true;
                    th.Start();
                    ths.Add(th);
                }
                foreach (Thread th in ths) th.Join();
                // Saved even when a worker failed, so files that did finish are not hashed again
                // next time.
                lock (stateLock) SaveState(state);
                if (error != null) { Phase = Failed; Status = error; CanPlay = false; return false; }
            }

            // ----------------- clean up -----------------
            // Files the release no longer has.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry e in m.Files) keep.Add(e.Path);
            foreach (string p in new List<string>(state.Keys))
            {
                if (keep.Contains(p)) continue;
                try
                {
                    if (File.Exists(Full(p))) File.Delete(Full(p));
                    Log("removed " + p);
                    var d = Path.GetDirectoryName(Full(p));
                    // Empty parent folders are removed upward, stopping at a path no longer than
                    // Dir, so the game folder itself is kept.
                    while (d != null && d.Length > Dir.Length && Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) { Directory.Delete(d); d = Path.GetDirectoryName(d); }
                }
                catch (Exception ex) { Log("could not remove " + p + ": " + ex.Message); }
                // The entry is dropped even if the delete failed, and the failure is only logged.
                state.Remove(p);
            }

            // the mark of a downloaded file: it would make Windows warn before the game starts
            foreach (Entry e in m.Files) Program.DeleteFile(Full(e.Path) + ":Zone.Identifier");
            SaveState(state);

            Phase = Ready;
            CanPlay = true;
            Status = Program.T("Oyun güncel (" + m.Release + "). İyi oyunlar!", "The game is up to date (" + m.Release + "). Have fun!");
            Log("ready");
            return true;
        }

        /// <summary>
        /// The low 16 bits of the HRESULT carry the Win32 error code; 32 is the sharing violation
        /// Windows reports for a file another process has open. Access denied counts as locked too.
        /// </summary>
        static bool Locked(Exception ex) { IOException io = ex as IOException; return ex is UnauthorizedAccessException || (io != null && (Marshal.GetHRForException(io) & 0xFFFF) == 32); }

        // the name a file had in the game's older releases
        static string AltOf(string path)
        {
            // Only the game's exe and paths under its data folder have an older name; any other
            // path gives null.
            if (!path.StartsWith("Briberio_Data/")) return path == "Briberio.exe" ? "PinguArena.exe" : null;
            // 14 is the length of "Briberio_Data/". Example: "Briberio_Data/a.bin" becomes
            // "PinguArena_Data/a.bin".
            return "PinguArena_Data/" + path.Substring(14);
        }

        /// <summary>
        /// Turns the first download error into the Status text; for a locked file it also sets
        /// GameLocked.
        /// </summary>
        string Describe(Exception ex)
        {
            if (Locked(ex))
            {
                GameLocked = true;
                return Program.T("Oyun açıkken güncellenemiyor: oyunu kapat, sonra TEKRAR DENE.", "The game is running: close it, then TRY AGAIN.");
            }
            if (ex is WebException) return Program.T("İndirme yarıda kaldı (internet). TEKRAR DENE: kaldığı yerden devam eder.", "The download stopped (connection). TRY AGAIN: it carries on where it stopped.");
            return Program.T("İndirilemedi: ", "Could not download: ") + ex.Message;
        }

        // ------------------------------------------------------------------
        //  downloading
        // ------------------------------------------------------------------

        void Fetch(Manifest m, Entry e, string target)
        {
            // A file is stored on the server as chunks of m.Chunk bytes, each at Base + sha + "/"
            // + index. For example, a 10 MiB file with 4 MiB chunks needs (10 + 4 − 1) / 4 = 3
            // requests: chunks 0, 1 and 2.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // An empty file needs no request and is written directly.
            if (e.Size == 0) { Replace(null, target); File.WriteAllBytes(target, new byte[0]); return; }
            string tmp = target + ".indiriliyor";
            long chunks = (e.Size + m.Chunk - 1) / m.Chunk;
            byte[] buf = new byte[64 * 1024];

            for (int attempt = 1; ; attempt++)
            {
                long got = 0;
                try
                {
                    // FileMode.Create starts the temporary file from empty on each attempt, so a
                    // retry never appends to bytes from a failed one.
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    using (SHA256 sha = new SHA256CryptoServiceProvider())
                    {
                        for (long i = 0; i < chunks; i++)
                        {
                            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(m.Base + e.Sha + "/" + i);
                            q.UserAgent = "BriberioBaslatici/" + Program.Version;
                            q.Timeout = 30000;
                            q.ReadWriteTimeout = 60000;
                            q.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                            using (WebResponse r = q.GetResponse())
                            using (Stream ss = r.GetResponseStream())
                            {
                                int n;
                                while ((n = ss.Read(buf, 0, buf.Length)) > 0)
                                {
                                    fs.Write(buf, 0, n);
                                    sha.TransformBlock(buf, 0, n, null, 0);
                                    got += n;
                                    Interlocked.Add(ref Done, n);
                                }
                            }
                        }
                        sha.TransformFinalBlock(buf, 0, 0);
                        // A wrong length or hash is raised as a WebException, so it is retried
                        // like a dropped connection.
                        if (got != e.Size || Hex(sha.Hash) != e.Sha) throw new WebException("checksum");
                    }
                    Replace(tmp, target);
                    return;
                }
                catch (Exception ex)
                {
                    // This attempt's bytes are taken back off the shared progress, so Done does
                    // not count them twice when the file is fetched again.
                    Interlocked.Add(ref Done, -got);
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    // Only web errors are retried: at most three attempts, waiting 1.5 s and then
                    // 3 s between them. Anything else, such as a locked file, is thrown at once.
                    if (!(ex is WebException) || attempt >= 3) throw;
                    Log("retry " + e.Path + " (" + ex.Message + ")");
                    Thread.Sleep(1500 * attempt);
                }
            }
        }

        // for the big files that changed: finds which of their pieces are already on disk,
        // in the file itself or in files the release no longer claims, so that only the
        // rest is downloaded. Returns what is left to download.
        long PlanPieces(Manifest m, List<Entry> need, Dictionary<string, string[]> state, Dictionary<Entry, Plan> plans, long needBytes)
        {
            // Sources are recorded files the release no longer lists and that still exist; their
            // pieces can be copied, since nothing else needs them kept intact.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry f in m.Files) claimed.Add(f.Path);
            var source = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in state.Keys)
                if (!claimed.Contains(p) && File.Exists(Full(p))) source.Add(p);
            foreach (Entry e in need)
            {
                string from = AltOf(e.Path);
                // An old-release name of a large needed file is also a source, unless the release
                // itself lists that path.
                if (e.Size >= m.PartMin && from != null && !claimed.Contains(from) && File.Exists(Full(from))) source.Add(from);
            }
            var files = new List<Entry>();
            // Only files of at least PartMin bytes are planned, and only when there is something
            // local to take pieces from.
            foreach (Entry e in need) if (e.Size >= m.PartMin && (source.Count > 0 || File.Exists(Full(e.Path)))) files.Add(e);
            if (files.Count == 0) return needBytes;

            Phase = Hashing;
            Status = Program.T("Değişen parçalar aranıyor...", "Looking for the changed parts...");
            Total = files.Count;
            Done = 0;
            // Keyed by table key, so source files are cut once for every file whose table shares
            // that key, not once per file.
            var index = new Dictionary<string, Dictionary<string, Loc>>();
            long saved = 0;
            foreach (Entry e in files)
            {
                Parts.Table t = null;
                try
                {
                    // A table that cannot be fetched or does not fit the file's size only skips
                    // piece planning for that file; it is then downloaded whole.
                    t = Parts.Parse(GetText(m.PartBase + e.Sha), e.Size);
                    if (t == null) Log("pieces of " + e.Path + ": the table does not fit");
                }
                catch (Exception ex) { Log("pieces of " + e.Path + ": " + ex.Message); }
                if (t == null) { Done++; continue; }

                // the files no longer claimed, by piece: indexed once per table, not per file
                Dictionary<string, Loc> from;
                if (!index.TryGetValue(t.Key, out from))
                {
                    from = new Dictionary<string, Loc>();
                    foreach (string s in source) Index(s, t, from);
                    index[t.Key] = from;
                }
                // the pieces the file itself already has are looked up first
                var own = new Dictionary<string, Loc>();
                // The file's own pieces are cut every time and looked up before other sources.
                if (File.Exists(Full(e.Path))) Index(e.Path, t, own);

                // From[i] stays null for a piece that must be downloaded; FromOff gives where a
                // local piece starts in its source.
                var p = new Plan { T = t, From = new string[t.Sha.Count], FromOff = new long[t.Sha.Count] };
                bool inRange = false;
                // Ranges counts runs of adjacent missing pieces. For example, the pattern local,
                // new, new, local, new gives Download equal to the three new lengths and Ranges =
                // 2.
                for (int i = 0; i < t.Sha.Count; i++)
                {
                    Loc loc;
                    if (own.TryGetValue(t.Sha[i], out loc) || from.TryGetValue(t.Sha[i], out loc))
                    { p.From[i] = loc.Path; p.FromOff[i] = loc.Off; inRange = false; }
                    else
                    {
                        p.Download += t.Len[i];
                        if (!inRange) p.Ranges++;
                        inRange = true;
                    }
                }
                Done++;
                // when most of the file is new, the whole file is downloaded instead
                if (p.Download > e.Size * 8 / 10)
                { Log("pieces of " + e.Path + ": " + (p.Download * 100 / e.Size) + "% new, the whole file"); continue; }
                plans[e] = p;
                saved += e.Size - p.Download;
                Log("pieces of " + e.Path + ": " + Mb(p.Download) + " of " + Mb(e.Size) + " MB to download (" + p.Ranges + " places)");
            }
            if (saved > 0) Log(Mb(saved) + " MB of the changed files already here: not downloaded");
            // The saving from each kept plan is taken off the byte total the caller passed in.
            return needBytes - saved;
        }
        /// <summary>
        /// Megabytes with one decimal, always with a dot.
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Gigabytes with one decimal, with a Turkish decimal comma when Program.Tr is set.
        /// </summary>
        public static string Gb(long b) { return (b / (1024.0 * 1048576)).ToString("0.0", Program.Tr ? new CultureInfo("tr-TR") : CultureInfo.InvariantCulture); }

        // the size of the release the server has now, 0 when it cannot be read
        public static long SizeOf(string listUrl)
        {
            try
            {
                var m = Manifest.Parse(GetText(listUrl + (listUrl.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks));
                long s = 0;
                if (m != null) foreach (Entry f in m.Files) s += f.Size;
                return s;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Parts.Cut reports each piece of the file with its offset, length and hash. Only the
        /// first place seen for a hash is kept, so earlier sources and offsets win. A read error is
        /// logged, and whatever was indexed up to that point stays.
        /// </summary>
        void Index(string path, Parts.Table t, Dictionary<string, Loc> into)
        {
            try
            {
                Parts.Cut(Full(path), t.Min, t.Mask, t.Max, delegate(long off, int len, string sha)
                {
                    if (!into.ContainsKey(sha)) into[sha] = new Loc { Path = path, Off = off };
                });
            }
            catch (Exception ex) { Log("could not read " + path + ": " + ex.Message); }
        }

        // rebuilds the file in its temporary name: what is not changed is copied out of
        // the files that are there now, the rest is asked of the store, by range
        void Assemble(Manifest m, Entry e, string target, Plan plan)
        {
            // Writes to the same temporary name Fetch uses, and puts it over the target only after
            // the whole file checks out.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string tmp = target + ".indiriliyor";
            Parts.Table t = plan.T;
            long got = 0;
            try
            {
                // Source files are opened by ReadLocal on first use and all closed in the finally,
                // before Replace deletes the target, which may itself be one of them.
                var local = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    using (SHA256 whole = new SHA256CryptoServiceProvider())
                    using (SHA256 part = new SHA256CryptoServiceProvider())
                    {
                        // One buffer sized to the largest piece in the table holds any local
                        // piece.
                        byte[] buf = new byte[t.Max];
                        int n = t.Sha.Count;
                        int i = 0;
                        while (i < n)
                        {
                            // Each local piece is read and its hash checked before use; one that
                            // fails falls through and is downloaded alone.
                            if (plan.From[i] != null)
                            {
                                // the file may have changed since it was indexed: then the
                                // piece does not hash to what it should and is downloaded
                                if (ReadLocal(local, plan.From[i], plan.FromOff[i], buf, t.Len[i]) && Hex(part.ComputeHash(buf, 0, t.Len[i])) == t.Sha[i])
                                { fs.Write(buf, 0, t.Len[i]); whole.TransformBlock(buf, 0, t.Len[i], null, 0); i++; continue; }
                                Log("piece " + i + " of " + e.Path + " is not in " + plan.From[i] + " any more: downloaded");
                                // The piece was counted as local in the total, so its bytes are
                                // added to Total now.
                                Interlocked.Add(ref Total, t.Len[i]);
                            }
                            // one range request per run of needed pieces, up to RunMax bytes
                            int j = i + 1;
                            long run = t.Len[i];
                            // A failed local piece is fetched on its own, with j = i + 1; a needed
                            // piece pulls in the pieces after it while they are also needed and
                            // fit under RunMax.
                            if (plan.From[i] == null)
                                while (j < n && plan.From[j] == null && run + t.Len[j] <= RunMax) { run += t.Len[j]; j++; }
                            // GetRange adds to got, so the catch below can take exactly these
                            // bytes back off Done.
                            byte[] wanted = GetRange(m, e, t.Off[i], (int)run, ref got);
                            fs.Write(wanted, 0, wanted.Length);
                            whole.TransformBlock(wanted, 0, wanted.Length, null, 0);
                            i = j;
                        }
                        whole.TransformFinalBlock(buf, 0, 0);
                        // The file is checked as a whole against the entry's size and hash; a
                        // mismatch goes to the caller, which fetches the whole file.
                        if (fs.Length != e.Size || Hex(whole.Hash) != e.Sha) throw new InvalidDataException("the pieces do not add up");
                    }
                }
                finally { foreach (FileStream s in local.Values) s.Dispose(); }
                Replace(tmp, target);
            }
            catch
            {
                // Progress from this attempt is undone before rethrowing, since the caller may
                // fetch the whole file next.
                Interlocked.Add(ref Done, -got);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Streams go into the caller's dictionary and stay open across calls. Sharing with
        /// ReadWrite and Delete lets a file still held elsewhere be read. A read past the end, a
        /// short read or any error gives false.
        /// </summary>
        bool ReadLocal(Dictionary<string, FileStream> open, string path, long off, byte[] buf, int len)
        {
            try
            {
                FileStream s;
                if (!open.TryGetValue(path, out s)) open[path] = s = new FileStream(Full(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
                if (off + len > s.Length) return false;
                s.Position = off;
                int at = 0, n;
                while (at < len && (n = s.Read(buf, at, len - at)) > 0) at += n;
                return at == len;
            }
            catch { return false; }
        }

        // len bytes of the file from off on, asked of the store by HTTP range, one stored
        // chunk at a time; each range is tried up to three times
        byte[] GetRange(Manifest m, Entry e, long off, int len, ref long got)
        {
            // A range may cross chunk boundaries, so it is split at each one. Example: with 4 MiB
            // chunks, off 3.5 MiB and len 1 MiB, the first request is bytes 3.5–4 MiB of chunk 0
            // and the second is bytes 0–0.5 MiB of chunk 1.
            byte[] r = new byte[len];
            int at = 0;
            while (at < len)
            {
                long p = off + at;
                long c = p / m.Chunk, co = p % m.Chunk;
                int part = (int)Math.Min(len - at, m.Chunk - co);
                for (int attempt = 1; ; attempt++)
                {
                    int done = 0;
                    try
                    {
                        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(m.Base + e.Sha + "/" + c);
                        q.UserAgent = "BriberioBaslatici/" + Program.Version;
                        q.Timeout = 30000;
                        q.ReadWriteTimeout = 60000;
                        q.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                        q.AddRange(co, co + part - 1);
                        using (HttpWebResponse resp = (HttpWebResponse)q.GetResponse())
                        {
                            // A full 200 response would not be the requested bytes, so only a 206
                            // reply is accepted.
                            if (resp.StatusCode != HttpStatusCode.PartialContent) throw new InvalidDataException("the store sent no byte range");
                            using (Stream ss = resp.GetResponseStream())
                            {
                                int n;
                                while (done < part && (n = ss.Read(r, at + done, part - done)) > 0) { done += n; got += n; Interlocked.Add(ref Done, n); }
                            }
                        }
                        if (done != part) throw new WebException("short byte range");
                        break;
                    }
                    catch (Exception ex) when (ex is WebException || ex is IOException)
                    {
                        // Bytes from the failed attempt are taken back from both counters before
                        // the retry; after three attempts the error goes to Assemble.
                        got -= done;
                        Interlocked.Add(ref Done, -done);
                        if (attempt >= 3) throw;
                        Log("retry " + e.Path + " bytes " + p + " (" + ex.Message + ")");
                        Thread.Sleep(1500 * attempt);
                    }
                }
                at += part;
            }
            return r;
        }

        // ------------------------------------------------------------------
        //  putting files in place
        // ------------------------------------------------------------------

        static void Replace(string from, string target)
        {
            // The attributes are reset first so that a read-only target can still be deleted; with
            // no source, the call only deletes.
            if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
            if (from != null) File.Move(from, target);
        }

        /// <summary>
        /// Where a piece was found: a relative path and the byte offset of the piece in it.
        /// </summary>
        class Loc { public string Path; public long Off; }

        /// <summary>
        /// T is the piece table; From and FromOff run parallel to its pieces. Download is the byte
        /// count still to fetch, and Ranges is the number of separate runs of missing pieces.
        /// </summary>
        class Plan
        {
            public Parts.Table T;
            public string[] From;
            public long[] FromOff;
            public long Download;
            public int Ranges;
        }

        // ------------------------------------------------------------------
        //  launcher
        // ------------------------------------------------------------------

        bool SelfUpdate(Manifest m)
        {
            try
            {
                // Matching hashes end the check with no change.
                string mine = HashFile(Me);
                if (mine == m.LauncherSha) return false;
                Status = Program.T("Başlatıcı güncelleniyor...", "Updating the launcher...");
                Log("launcher " + mine.Substring(0, 12) + " -> " + m.LauncherSha.Substring(0, 12));
                string dir = Path.GetDirectoryName(Me);
                string fresh = Path.Combine(dir, Path.GetFileNameWithoutExtension(Me) + ".yeni.exe");
                string old = Path.Combine(dir, Path.GetFileNameWithoutExtension(Me) + ".eski.exe");
                // The new launcher comes from the same chunk store as game files, as an entry
                // named only for the log.
                Fetch(m, new Entry { Sha = m.LauncherSha, Size = m.LauncherSize, Path = "launcher" }, fresh);
                if (File.Exists(old)) File.Delete(old);
                // The running file is moved aside rather than deleted, and any older moved-aside
                // copy is deleted first; then the new file takes its name.
                File.Move(Me, old);
                File.Move(fresh, Me);
                // The new launcher gets the same arguments and folder; the caller then stops this
                // run with Phase set to Restarting.
                var p = new ProcessStartInfo(Me, Install.Quote(Args));
                p.UseShellExecute = false;
                p.WorkingDirectory = dir;
                Process.Start(p);
                Log("restarted the new launcher");
                return true;
            }
            catch (Exception ex) { Log("launcher update skipped: " + ex.Message); return false; }
        }

        // ------------------------------------------------------------------
        //  what is on disk
        // ------------------------------------------------------------------

        Dictionary<string, string[]> LoadState()
        {
            // Each line is hash, size, ticks and path, separated by tabs; the path is last so it
            // may contain anything but a tab. Lines with any other field count are skipped.
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(Dir, ".briberio", "dosyalar.txt");
            if (!File.Exists(path)) return d;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                if (f.Length == 4) d[f[3]] = new string[] { f[0], f[1], f[2] };
            }
            return d;
        }

        void SaveState(Dictionary<string, string[]> d)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string[]> kv in d)
                sb.Append(kv.Value[0]).Append('\t').Append(kv.Value[1]).Append('\t').Append(kv.Value[2]).Append('\t').Append(kv.Key).Append('\n');
            string path = Path.Combine(Dir, ".briberio", "dosyalar.txt");
            try
            {
                // Written to a side file first and then moved over the old one, so a failed write
                // leaves the previous state in place.
                File.WriteAllText(path + ".yeni", sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".yeni", path);
            }
            catch (Exception ex) { Log("state: " + ex.Message); }
        }

        /// <summary>
        /// Shared for reading and deletion, so a file another process has open can still be hashed.
        /// </summary>
        public static string HashFile(string p)
        {
            using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            using (SHA256 sha = new SHA256CryptoServiceProvider()) return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Lowercase two-digit hex per byte; the hashes from the list are compared as strings
        /// against this form.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var s = new StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        // ------------------------------------------------------------------
        //  network
        // ------------------------------------------------------------------

        static string GetText(string url)
        {
            // A file: URL is read straight from disk with the query cut off, so RunInner's
            // cache-busting parameter does no harm.
            if (url.StartsWith("file:")) return File.ReadAllText(new Uri(url.Split('?')[0]).LocalPath, Encoding.UTF8);
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.UserAgent = "BriberioBaslatici/" + Program.Version;
            q.Timeout = 15000;
            q.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (WebResponse r = q.GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return s.ReadToEnd();
        }
        /// <summary>
        /// The setting is true when ayarlar.txt contains "dx11=1"; any read error counts as false.
        /// Setting it rewrites the whole file with the one line, and write errors are ignored.
        /// </summary>
        public bool Dx11 { get { try { return File.ReadAllText(Path.Combine(Dir, ".briberio", "ayarlar.txt")).Contains("dx11=1"); } catch { return false; } } set { try { Directory.CreateDirectory(Path.Combine(Dir, ".briberio")); File.WriteAllText(Path.Combine(Dir, ".briberio", "ayarlar.txt"), "dx11=" + (value ? 1 : 0) + "\n"); } catch { } } }
    }
}
