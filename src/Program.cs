/*
 * Entry point of the launcher. It reads the command line and then does one job: writing a piece
 * list, removing the install, installing into a given folder, or choosing the game folder and
 * running an Updater, which happens silently, as screenshots, or in LauncherForm. Setup holds the
 * setup page's chosen folder and free-space check. Install copies the launcher into a folder,
 * makes shortcuts, records the folder and shortcuts under HKCU, hands over to a registered
 * launcher, and removes an install. Setting Install.TestRoot points the registry keys and shortcut
 * folders at test locations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Briberio {
    static class Program {
        /// <summary>
        /// This also becomes the uninstall entry's DisplayVersion, "1.4".
        /// </summary>
        public const int Version = 4;
        public const string ListUrl = "https://dosya.briberio.example/exe/latest.txt";
        /// <summary>
        /// Tr is true when the UI language code is "tr", and T then returns its first string.
        /// </summary>
        public static readonly bool Tr = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
        public static bool AutoClick;
        public static string T(string tr, string en) { return Tr ? tr : en; }

        /// <summary>
        /// A folder counts as holding the game if any one of the three files exists.
        /// </summary>
        static bool GameIn(string d) { return File.Exists(Path.Combine(d, "Briberio.exe")) || File.Exists(Path.Combine(d, "PinguArena.exe")) || File.Exists(Path.Combine(d, ".briberio", "dosyalar.txt")); }

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool DeleteFile(string path);

        [STAThread]
        static int Main(string[] args) {
            // If setting TLS 1.3 throws, the catch falls back to TLS 1.2 alone.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // This allows up to 8 simultaneous connections per host.
            ServicePointManager.DefaultConnectionLimit = 8;

            bool silent = false, noSelf = false, doremove = false; string dir = null, list = ListUrl, shot = null, setup = null;
            // Options that take a value consume the next argument through ++i. Such an option
            // given as the last argument, and any unrecognised argument, is ignored.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--sessiz") silent = true;
                else if (args[i] == "--guncellenmez") noSelf = true;
                else if (args[i] == "--kaldir") doremove = true;
                else if (args[i] == "--kurtikla") AutoClick = true;
                else if (args[i] == "--kur" && i + 1 < args.Length) setup = args[++i];
                else if (args[i] == "--kurdeneme" && i + 1 < args.Length) Install.TestRoot = args[++i];
                else if (args[i] == "--klasor" && i + 1 < args.Length) dir = args[++i];
                else if (args[i] == "--liste" && i + 1 < args.Length) list = args[++i];
                else if (args[i] == "--resim" && i + 1 < args.Length) shot = args[++i];
                else if (args[i] == "--parca" && i + 2 < args.Length) {   // <dosya> <liste>: parça listesini yazar
                    // --parca writes the list and returns before any other work. The header holds
                    // the mask field as Avg; for a 1,000,000-byte file it reads "1 65536 262144
                    // 1048576 1000000" after the marker.
                    var sb = new StringBuilder();
                    sb.Append("briberio-parts 1 ").Append(Parts.Min).Append(' ').Append(Parts.Avg).Append(' ').Append(Parts.Max).Append(' ')
                      .Append(new FileInfo(args[i + 1]).Length).Append('\n');
                    // Avg - 1 is the mask that Parts.Parse derives from the header's 262144, so
                    // lists written here cut the same way.
                    Parts.Cut(args[i + 1], Parts.Min, (uint)(Parts.Avg - 1), Parts.Max, (off, len, sha) => sb.Append(sha).Append(' ').Append(len).Append('\n'));
                    // UTF-8 without a BOM keeps the marker as the exact first field, which
                    // Parts.Parse compares.
                    File.WriteAllText(args[i + 2], sb.ToString(), new UTF8Encoding(false));
                    return 0;
                }
            }

            string me = Assembly.GetExecutingAssembly().Location;
            string folder = Path.GetDirectoryName(me);
            // For a launcher named "LorleVio.exe" this is "LorleVio.eski.exe" in the same folder.
            string old = Path.Combine(folder, Path.GetFileNameWithoutExtension(me) + ".eski.exe");
            // A failed delete waits 150 ms, for up to 20 tries (about 3 seconds), because the
            // previous process may still hold the file.
            for (int tries = 0; tries < 20 && File.Exists(old); tries++) {
                try { File.Delete(old); } catch { Thread.Sleep(150); }
            }
            // The return value is ignored; a missing stream changes nothing.
            DeleteFile(me + ":Zone.Identifier");                            // tarayıcının "nereden geldi" izi

            // Removal runs before any folder is chosen. In silent mode, attaching to the parent
            // console lets Console output reach it.
            if (doremove) {
                if (silent) AttachConsole(-1);
                return Install.Remove(me, silent);
            }

            Setup ask = null;
            // --kur installs with a desktop shortcut and no known size. Afterwards dir and me
            // point at the installed copy, so updates go there.
            if (setup != null) {
                AttachConsole(-1);
                string err = Install.Do(Path.GetFullPath(setup), true, me, 0);
                if (err != null) { Console.WriteLine("install failed: " + err); return 1; }
                dir = Path.GetFullPath(setup);
                me = Install.ExeIn(dir);
            }
            // Folder order: this launcher's folder if it holds the game or is the registered one,
            // then its "Briberio Oyun" subfolder, then a hand-over to the registered install. Last
            // comes the subfolder in silent mode, or the setup page.
            if (dir == null) {
                string alt = Path.Combine(folder, "Briberio Oyun");
                string kayitli = Install.Folder();
                // Same returns false when nothing is registered, so only GameIn decides then.
                if (GameIn(folder) || Install.Same(folder, kayitli)) dir = folder;
                else if (GameIn(alt)) dir = alt;
                else {
                    // The hand-over passes on the same arguments and ends this process with 0. It
                    // is skipped in screenshot mode.
                    if (shot == null && kayitli != null && GameIn(kayitli) && Install.HandOver(kayitli, me, args)) return 0;
                    if (silent) dir = alt;
                    else { ask = new Setup(kayitli ?? Install.DefaultFolder()); dir = ask.Dir; }
                }
                // When the own folder wins, a leftover "Briberio Oyun" is removed if it has no game
                // executable and at most one file and one subfolder. Failures are ignored.
                if (dir == folder && Directory.Exists(alt) && !File.Exists(Path.Combine(alt, "Briberio.exe")) && !File.Exists(Path.Combine(alt, "PinguArena.exe")) &&
                    Directory.GetDirectories(alt).Length <= 1 && Directory.GetFiles(alt).Length <= 1) {
                    try { Directory.Delete(alt, true); } catch { }
                }
            }
            // Updater gets a full path, so a relative --klasor or --kur value is resolved against
            // the current directory.
            Updater up = new Updater { Dir = Path.GetFullPath(dir), ListUrl = list, NoSelfUpdate = noSelf, Args = args, Me = me };

            if (silent) {
                AttachConsole(-1);
                up.Echo = true;
                // Echo is set only in silent mode, which is the mode with an attached console.
                bool ok = up.Run();
                // Restarting counts as success whatever Run returned.
                return up.Phase == Updater.Restarting || ok ? 0 : 1;
            }

            // --resim renders three states with fixed values and exits. "shot.png" becomes
            // "shot_1.png", "shot_2.png" and "shot_3.png".
            if (shot != null) {
                for (int which = 0; which < 3; which++) {
                    up.Release = "v60";
                    Setup sv = null;
                    // The first state shows 957,349,888 of 2,231,369,728 bytes done, about 43%.
                    // The third shows the setup page.
                    if (which == 0) { up.Phase = Updater.Downloading; up.Total = 2231369728L; up.Done = 957349888L; up.Status = T("İndiriliyor...", "Downloading..."); }
                    else if (which == 1) { up.Phase = Updater.Ready; up.CanPlay = true; up.Status = T("Oyun güncel (v60). İyi oyunlar!", "The game is up to date (v60). Have fun!"); }
                    else { up.Phase = Updater.Idle; up.CanPlay = false; up.Status = ""; sv = new Setup(Install.DefaultFolder()) { Need = 3093299200L }; }
                    using (LauncherForm f = new LauncherForm(up, false, sv)) {
                        using (Bitmap bmp = new Bitmap(f.Width, f.Height)) {
                            // Creating the control first makes the form's controls exist before it
                            // is drawn into the bitmap.
                            f.CreateControl();
                            f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size));
                            bmp.Save(shot.Replace(".png", "_" + (which + 1) + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
                return 0;
            }

            // Any failure here is ignored, and the window may then be scaled by the system.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ask is null when a folder was found, so the setup page is shown only when it was
            // built above.
            Application.Run(new LauncherForm(up, true, ask));
            return 0;
        }
    }

    /// <summary>
    /// The folder the setup page offers, plus a free-space check for it.
    /// </summary>
    class Setup {
        public string Dir;
        public long Need;
        public bool Shortcut = true;
        public string Error;
        public Setup(string dir) { Dir = dir; }

        /// <summary>
        /// Free is -1 when the drive cannot be read.
        /// </summary>
        public long Free { get { return Install.FreeAt(Dir); } }
        /// <summary>
        /// Wanted adds a 200 MiB margin to Need, or to 3200 MiB when Need is unknown: Need
        /// 3,093,299,200 gives 3,303,014,400 bytes, and the default gives 3,565,158,400.
        /// </summary>
        public long Wanted { get { return (Need > 0 ? Need : 3200L * 1024 * 1024) + 200L * 1024 * 1024; } }
        /// <summary>
        /// Unknown free space (-1) counts as fitting.
        /// </summary>
        public bool Fits { get { long f = Free; return f < 0 || f >= Wanted; } }
    }

    static class Install {
        /// <summary>
        /// Do and HandOver put the launcher into the game folder under this name.
        /// </summary>
        public const string ExeName = "LorleVio.exe";
        public static string TestRoot;                       // --kurdeneme: denemelerde gerçek %LOCALAPPDATA% ve Programlar klasörüne dokunmamak için
        /// <summary>
        /// When TestRoot is set, the registry keys and shortcut folders all move to test locations,
        /// so a test run leaves the real ones untouched.
        /// </summary>
        static string NotesKey { get { return TestRoot == null ? @"Software\Briberio\Baslatici" : @"Software\Briberio\BaslaticiDeneme"; } }
        static string AppsKey { get { return TestRoot == null ? @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Briberio" : @"Software\Briberio\BaslaticiDeneme\Uninstall"; } }
        static string DesktopDir { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(TestRoot, "masaustu"); } }
        static string StartDir { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(TestRoot, "baslat"); } }

        public static string ExeIn(string dir) { return Path.Combine(dir, ExeName); }
        /// <summary>
        /// Compares full paths case-insensitively, ignoring a trailing backslash, so
        /// "C:\Games\Briberio\" equals "c:\games\briberio". Null, empty or invalid paths never match.
        /// </summary>
        public static bool Same(string a, string b) {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        public static string Folder() {                                              // bu kullanıcı için kurulu klasör (HKCU); yoksa null
            // An empty value counts as unset, and any registry error gives null.
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(NotesKey)) { string p = k == null ? null : k.GetValue("Klasor") as string; return string.IsNullOrEmpty(p) ? null : p; } }
            catch { return null; }
        }
        public static long FreeAt(string dir) {
            // Only the root of the full path is used, so a folder that does not exist yet still
            // reports its drive. Any failure gives -1.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; } catch { return -1; }
        }
        public static string DefaultFolder() {
            if (TestRoot != null) return Path.Combine(TestRoot, "varsayilan");
            // The default is a folder of the same name under LocalApplicationData.
            string ev = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Briberio");
            try {
                long boş = FreeAt(ev);
                // Below 8 GiB free, a fixed, ready drive with more than twice that space is
                // chosen, and the one with the most space wins. For example, C: at 5 GiB and D: at
                // 40 GiB gives a folder at D:'s root.
                if (boş >= 0 && boş < 8L * 1024 * 1024 * 1024) {
                    DriveInfo en = null;
                    foreach (var d in DriveInfo.GetDrives()) if (d.DriveType == DriveType.Fixed && d.IsReady && d.AvailableFreeSpace > boş * 2 && (en == null || d.AvailableFreeSpace > en.AvailableFreeSpace)) en = d;
                    if (en != null) return Path.Combine(en.RootDirectory.FullName, "Briberio");
                }
            } catch { }
            return ev;
        }

        /// <summary>
        /// A non-empty folder that holds no game and is not named Briberio gets an Briberio
        /// subfolder, so "D:\Games" becomes "D:\Games\Briberio". Empty or missing folders are kept
        /// as chosen.
        /// </summary>
        public static string Tidy(string picked) {
            try {
                picked = Path.GetFullPath(picked);
                bool gameFile = File.Exists(Path.Combine(picked, ".briberio", "dosyalar.txt")) || File.Exists(Path.Combine(picked, "Briberio.exe"));
                // If GetFullPath throws, picked is returned as it was given.
                if (!gameFile && Directory.Exists(picked) && Directory.GetFileSystemEntries(picked).Length > 0 && !string.Equals(Path.GetFileName(picked.TrimEnd('\\')), "Briberio", StringComparison.OrdinalIgnoreCase)) return Path.Combine(picked, "Briberio");
            } catch { }
            return picked;
        }

        /// <summary>
        /// Exceptions reach Do, whose catches skip that shortcut. The COM object is released after
        /// saving.
        /// </summary>
        static void Shortcut(string lnk, string exe, string dir) {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            IShellLinkW link = (IShellLinkW)new ShellLink();
            link.SetPath(exe);
            link.SetWorkingDirectory(dir);
            link.SetIconLocation(exe, 0);
            link.SetDescription(Program.T("Briberio: penguenlerin çok oyunculu oyunu", "Briberio: the multiplayer penguin game"));
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, false);
            Marshal.FinalReleaseComObject(link);
        }

        public static string Do(string dir, bool desktop, string me, long sizeBytes) {   // dönüş: hata metni ya da null
            // made collects only the shortcuts that were actually saved.
            string exe = ExeIn(dir);
            var made = new List<string>();
            try {
                Directory.CreateDirectory(Path.Combine(dir, ".briberio"));
                // There is no copy when the launcher already runs from the target. Clearing the
                // attributes lets File.Copy overwrite a read-only copy.
                if (!Same(me, exe)) {
                    if (File.Exists(exe)) File.SetAttributes(exe, FileAttributes.Normal);
                    File.Copy(me, exe, true);
                    Program.DeleteFile(exe + ":Zone.Identifier");
                }
                string manifest = Path.Combine(dir, ".briberio", "dosyalar.txt");
                // An empty list is written only if none exists. Its presence is what GameIn, Tidy
                // and Remove look for.
                if (!File.Exists(manifest)) File.WriteAllText(manifest, "");
            } catch (Exception e) { return Program.T("Bu klasöre kurulamıyor (başka bir klasör seç): ", "Cannot install into this folder (pick another): ") + e.Message; }

            try { string link = Path.Combine(StartDir, "Briberio.lnk"); Shortcut(link, exe, dir); made.Add(link); } catch { }
            if (desktop) {
                try { string link = Path.Combine(DesktopDir, "Briberio.lnk"); Shortcut(link, exe, dir); made.Add(link); } catch { }
            }
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(NotesKey)) {
                    k.SetValue("Klasor", dir);
                    // Remove splits this value on the same '|'.
                    k.SetValue("Kisayollar", string.Join("|", made.ToArray()));          // kaldırırken bunlar silinir
                }
                // The Uninstall key is where Windows lists installed programs. UninstallString
                // runs the installed launcher with --kaldir.
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AppsKey)) {
                    k.SetValue("DisplayName", "Briberio");
                    k.SetValue("DisplayIcon", exe);
                    k.SetValue("DisplayVersion", "1." + Program.Version);
                    k.SetValue("Publisher", "Briberio");
                    k.SetValue("URLInfoAbout", "https://briberio.example");
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("UninstallString", "\"" + exe + "\" --kaldir");
                    k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    // The size is in KB. With no size given, 3,145,728,000 bytes gives 3,072,000,
                    // and the value is capped at int.MaxValue.
                    k.SetValue("EstimatedSize", (int)(Math.Min(int.MaxValue, (sizeBytes > 0 ? sizeBytes : 3145728000L) / 1024)), Microsoft.Win32.RegistryValueKind.DWord);   // Kontrol Paneli KB
                }
            } catch { }
            return null;
        }

        // Kayıtlı klasördeki başlatıcıya devret (yoksa önce oraya kopyala).
        public static bool HandOver(string dir, string me, string[] args) {
            // An existing launcher is not overwritten. The result is true once the process starts,
            // and false on any exception.
            try {
                string exe = ExeIn(dir);
                if (!File.Exists(exe)) { File.Copy(me, exe); Program.DeleteFile(exe + ":Zone.Identifier"); }

                Process.Start(new ProcessStartInfo(exe, Quote(args)) { UseShellExecute = false, WorkingDirectory = dir });
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// The command line that hands args on to the launcher HandOver or Updater.SelfUpdate starts.
        /// Each argument is quoted so values with spaces survive; embedded quotes are dropped so
        /// they cannot split it, and trailing backslashes are doubled so they do not escape the
        /// closing quote.
        /// </summary>
        public static string Quote(string[] args) {
            var sb = new StringBuilder();
            // For example, the arguments C:\My Dir\ and a"b become "C:\My Dir\\" "ab" with a
            // trailing space.
            foreach (string a in args) { string q = a.Replace("\"", ""); sb.Append('"').Append(q).Append('\\', q.Length - q.TrimEnd('\\').Length).Append("\" "); }
            return sb.ToString();
        }

        // Kaldırma: manifestteki dosyaları siler, boşalan klasörleri budar, kısayolları ve kaydı kaldırır.
        public static int Remove(string me, bool quiet) {
            // The registered folder comes first. Otherwise the launcher's own folder is used if it
            // holds the file list.
            string dir = Folder();
            string ustu = Path.GetDirectoryName(me);
            if (dir == null && File.Exists(Path.Combine(ustu, ".briberio", "dosyalar.txt"))) dir = ustu;
            // With no install found, the registry keys are still cleared and 1 is returned.
            if (dir == null || !Directory.Exists(Path.Combine(dir, ".briberio"))) {
                if (!quiet) MessageBox.Show(Program.T("Kurulu bir Briberio bulunamadı.", "No installed Briberio was found."), "Briberio");
                Forget();
                return 1;
            }
            if (!quiet && MessageBox.Show(Program.T("Briberio bu bilgisayardan kaldırılsın mı?\n\nHesabın ve eşyaların silinmez: onlar sunucuda durur.",
                     "Remove Briberio from this computer?\n\nYour account and items are not deleted: they are kept on the server."),
                                          "Briberio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
            // Opening each file with FileShare.None fails while the game holds it, so removal
            // stops with 1 before anything is deleted.
            foreach (string p in new[] { "Briberio.exe", "GameAssembly.dll", "UnityPlayer.dll" }) {
                string yol = Path.Combine(dir, p);
                if (!File.Exists(yol)) continue;
                try { using (new FileStream(yol, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                catch { if (!quiet) MessageBox.Show(Program.T("Oyun açık: önce oyunu kapat, sonra yeniden dene.", "The game is running: close it first, then try again."), "Briberio"); else Console.WriteLine("the game is running"); return 1; }
            }
            int sayı = 0;
            try {
                string manifest = Path.Combine(dir, ".briberio", "dosyalar.txt");
                if (File.Exists(manifest)) {
                    // A line needs four tab-separated fields. The fourth is a relative path with
                    // '/' separators; rooted paths and paths with ".." are skipped.
                    foreach (string s in File.ReadAllLines(manifest, Encoding.UTF8)) {
                        string[] f = s.Split('\t');
                        if (f.Length != 4 || f[3].Contains("..") || Path.IsPathRooted(f[3])) continue;
                        string yol = Path.Combine(dir, f[3].Replace('/', Path.DirectorySeparatorChar));
                        try {
                            if (File.Exists(yol)) { File.SetAttributes(yol, FileAttributes.Normal); File.Delete(yol); sayı++; }
                            // Empty parent folders are pruned upward, but never dir itself:
                            // deleting dir\a\b\c.txt removes b and then a if each is empty.
                            for (string ust = Path.GetDirectoryName(yol); ust != null && ust.Length > dir.Length && Directory.Exists(ust) && Directory.GetFileSystemEntries(ust).Length == 0; ust = Path.GetDirectoryName(ust))
                                Directory.Delete(ust);
                        } catch { }
                    }
                }
                // Leftover .indiriliyor files are removed from every subfolder.
                foreach (string art in Directory.GetFiles(dir, "*.indiriliyor", SearchOption.AllDirectories))   // yarım artıklar
                    try { File.Delete(art); } catch { }
                foreach (string art in new[] { "baslatici_kayit.txt", "LorleVio.eski.exe", "LorleVio.yeni.exe" })
                    try { File.Delete(Path.Combine(dir, art)); } catch { }
                try { Directory.Delete(Path.Combine(dir, ".briberio"), true); } catch { }
            } catch { }
            // Shortcuts are read before Forget deletes the key that lists them. Only entries
            // ending in .lnk are deleted.
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(NotesKey)) {
                    string links = k == null ? null : k.GetValue("Kisayollar") as string;
                    if (!string.IsNullOrEmpty(links))
                        foreach (string p in links.Split('|')) if (p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) try { File.Delete(p); } catch { }
                }
            } catch { }
            Forget();
            // The count covers only files deleted from the list.
            if (quiet) Console.WriteLine("removed " + sayı + " files from " + dir);
            else MessageBox.Show(Program.T("Briberio kaldırıldı. Yeniden oynamak istersen briberio.example'dan indirebilirsin.", "Briberio was removed. To play again, download it from briberio.example."), "Briberio");
            try {                                                                       // başlatıcıyı ve boşalan klasörü biz çıktıktan sonra silen cmd
                string self = ExeIn(dir);
                // ping -n 3 waits about two seconds so this process can exit and release the file.
                // rmdir without /s removes dir only if it is empty by then.
                string komut = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + self + "\" & rmdir \"" + dir + "\"";
                Process.Start(new ProcessStartInfo("cmd.exe", komut) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() });
            } catch { }
            return 0;
        }

        /// <summary>
        /// With false, a missing key does not throw, and any other error is ignored.
        /// </summary>
        static void Forget() { try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(AppsKey, false); } catch { } try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(NotesKey, false); } catch { } }
    }

    /// <summary>
    /// One file line of the manifest: its hash, its size in bytes and its relative path.
    /// </summary>
    class Entry {
        public string Sha, Path; public long Size;
    }
}
