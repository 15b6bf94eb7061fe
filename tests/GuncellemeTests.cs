/*
 * Tests Updater.Run over HTTP with srv.Publish, which serves a game folder built by T.Game under a
 * release name. Results are checked byte for byte with T.Same, and the run's log is read through
 * T.Log. Publishing again under the same name with "v2" makes a new release, so a second Run on
 * the same Updater covers the incremental paths: nothing changed, changed pieces, bytes already
 * present, and files removed. The self-update and failure tests drive the whole program through
 * T.Mono or T.Main and check its exit code.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Briberio;
using Xunit;

// The update jobs over HTTP against the stand-in server (stubs/sunucu.sh, stubs/yayinla.sh).
[Collection("hepsi")]
public class GuncellemeTests {
    readonly Sunucu srv;
    public GuncellemeTests(Sunucu srv) { this.srv = srv; }

    /// <summary>
    /// The four files T.Game creates, written with forward slashes as the file list records them.
    /// </summary>
    static readonly string[] Files = { "Briberio.exe", "Briberio_Data/sharedassets0.assets", "Briberio_Data/app.info", "oku beni.txt" };

    [Fact]
    public void A_new_folder_gets_every_file_and_a_second_run_downloads_nothing() {
        string game = T.Game(), dir = T.Temp(), url = srv.Publish("yeni", game);
        // One Updater a folder, as in the launcher: its log stays open between runs.
        Updater up = T.Launcher(dir, url);
        Assert.True(up.Run());
        foreach (string f in Files) T.Same(Path.Combine(game, f), Path.Combine(dir, f));
        // Each dosyalar.txt line is tab-separated with the path in the fourth field; sorting both
        // sides makes the order of the list irrelevant.
        Assert.Equal(Files.OrderBy(f => f), File.ReadAllLines(Path.Combine(dir, ".briberio", "dosyalar.txt")).Select(l => l.Split('\t')[3]).OrderBy(f => f));
        // A second run over an unchanged release must finish Ready with nothing downloaded.
        Assert.True(up.Run());
        Assert.Equal(Updater.Ready, up.Phase);
        Assert.Contains("0 files to download", T.Log(dir));
    }

    [Fact]
    public void A_changed_small_file_comes_whole_and_a_large_one_by_its_changed_pieces() {
        string game = T.Game(), dir = T.Temp(), url = srv.Publish("parca", game), big = Path.Combine(game, "Briberio_Data", "sharedassets0.assets");
        Updater up = T.Launcher(dir, url);
        Assert.True(up.Run());
        byte[] b = File.ReadAllBytes(big);
        // Flips 100 bytes at offset 1,500,000, so the large file differs in one place only,
        // matching "(1 places)" in the log.
        for (int i = 1500000; i < 1500100; i++) b[i] ^= 0x55;
        File.WriteAllBytes(big, b);
        // The small file changes too, and it is expected to come over whole.
        File.WriteAllText(Path.Combine(game, "oku beni.txt"), "yeni");
        srv.Publish("parca", game, null, "v2");
        Assert.True(up.Run());
        foreach (string f in Files) T.Same(Path.Combine(game, f), Path.Combine(dir, f));
        string log = T.Log(dir);
        Assert.Matches(@"pieces of Briberio_Data/sharedassets0.assets: 0\.\d of 2\.9 MB to download \(1 places\)", log);
        // The unchanged rest of the large file is reused from disk, and the log must say so.
        Assert.Matches(@"2\.\d MB of the changed files already here: not downloaded", log);
        Assert.DoesNotContain("the whole file", log);
    }

    [Fact]
    public void Bytes_already_here_under_another_name_are_moved_or_copied_not_downloaded() {
        string game = T.Game(), dir = T.Temp(), url = srv.Publish("tasi", game);
        Updater up = T.Launcher(dir, url);
        Assert.True(up.Run());
        // The next release moves a file, lists one file's bytes twice, and has a file whose
        // copy under the old PinguArena_Data/ name is on disk.
        Directory.CreateDirectory(Path.Combine(game, "belgeler"));
        File.Move(Path.Combine(game, "oku beni.txt"), Path.Combine(game, "belgeler", "oku beni.txt"));
        File.Copy(Path.Combine(game, "Briberio_Data", "app.info"), Path.Combine(game, "app.kopya"));
        byte[] level = T.Random(5000, 4);
        T.Put(Path.Combine(game, "Briberio_Data", "level1"), level);
        T.Put(Path.Combine(dir, "PinguArena_Data", "level1"), level);
        srv.Publish("tasi", game, null, "v2");
        // Their chunks leave the store, so a download would fail.
        foreach (string f in new[] { "belgeler/oku beni.txt", "app.kopya", "Briberio_Data/level1" })
            Directory.Delete(Path.Combine(srv.Store, "tasi", "c", Updater.HashFile(Path.Combine(game, f))), true);
        Assert.True(up.Run());
        foreach (string f in new[] { "belgeler/oku beni.txt", "app.kopya", "Briberio_Data/level1", "Briberio_Data/app.info" }) T.Same(Path.Combine(game, f), Path.Combine(dir, f));
        // Moved files leave their old paths, while app.info stays, because it was copied, not
        // moved.
        Assert.False(File.Exists(Path.Combine(dir, "oku beni.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "PinguArena_Data", "level1")));
        // The three are the moved readme, the copy of app.info and level1.
        Assert.Contains("3 files (0 MB) already here under another name", T.Log(dir));
    }

    [Fact]
    public void Files_the_release_no_longer_lists_go_with_their_emptied_folder() {
        string game = T.Game(), dir = T.Temp();
        // The eski folder exists only in the first release.
        T.Put(Path.Combine(game, "eski", "kalinti.bin"), T.Random(10, 5));
        string url = srv.Publish("temizle", game);
        Updater up = T.Launcher(dir, url);
        Assert.True(up.Run());
        // This file was never in any release list.
        T.Put(Path.Combine(dir, "benim.txt"), T.Random(10, 6));
        Directory.Delete(Path.Combine(game, "eski"), true);
        srv.Publish("temizle", game, null, "v2");
        Assert.True(up.Run());
        Assert.False(Directory.Exists(Path.Combine(dir, "eski")));
        Assert.True(File.Exists(Path.Combine(dir, "benim.txt")));   // never tracked, so left alone
        Assert.DoesNotContain("eski/", File.ReadAllText(Path.Combine(dir, ".briberio", "dosyalar.txt")));
    }

    [Fact]
    public void A_new_launcher_is_fetched_swapped_and_started_unless_guncellenmez() {
        // home holds the running launcher copy, and fresh, a different build, sits in another temp
        // folder.
        string home = T.Temp(), exe = Path.Combine(home, "LorleVio.exe"), dir = Path.Combine(home, "oyun"), fresh = Path.Combine(T.Temp(), "LorleVio.exe");
        File.Copy(T.Exe, exe);
        // Another build: one byte more, which mono ignores.
        File.WriteAllBytes(fresh, File.ReadAllBytes(T.Exe).Concat(new byte[] { 0 }).ToArray());
        string url = srv.Publish("kendi", T.Game(), fresh);
        // With --guncellenmez the launcher skips its own update, so the exe stays byte for byte
        // the same.
        Assert.Equal(0, T.Mono(exe, "--sessiz", "--guncellenmez", "--klasor", dir, "--liste", url).Item1);
        T.Same(T.Exe, exe);
        // The run ends in Restarting (exit 0); the new launcher, started with the same arguments,
        // deletes LorleVio.eski.exe at its start and updates the folder. Its output ends what this reads.
        var r = T.Mono(exe, "--sessiz", "--klasor", dir, "--liste", url);
        Assert.Equal(0, r.Item1);
        Assert.Matches("(?s)restarted the new launcher.*Briberio Başlatıcı.*0 files to download.*ready", r.Item2);
        T.Same(fresh, exe);
        // The new launcher deletes the old copy it was swapped from.
        Assert.False(File.Exists(Path.Combine(home, "LorleVio.eski.exe")));
    }

    [Fact]
    public void No_server_a_bad_list_or_bad_bytes_fail_and_write_nothing_outside() {
        string empty = T.Temp(), old = T.Temp();
        File.WriteAllText(Path.Combine(old, "Briberio.exe"), "");
        // T.Down is a list URL nobody answers: an empty folder fails with exit 1, and a folder
        // holding Briberio.exe plays with exit 0.
        Assert.Equal(1, T.Main("--sessiz", "--klasor", empty, "--liste", T.Down));   // no game: Failed
        Assert.Equal(0, T.Main("--sessiz", "--klasor", old, "--liste", T.Down));     // Offline: the game on disk plays
        string box = T.Temp(), inside = Path.Combine(box, "oyun");
        // Three bytes that the run must reject as a list.
        T.Put(Path.Combine(srv.Store, "bozuk", "latest.txt"), new byte[] { 60, 104, 62 });
        // A list whose only file path climbs out of the install folder.
        T.Put(Path.Combine(srv.Store, "disari", "latest.txt"), System.Text.Encoding.UTF8.GetBytes("briberio-exe 1\nbase http://h/c/\nfile " + new string('a', 64) + " 1 ../disari.txt\n"));
        foreach (string name in new[] { "bozuk", "disari" }) {
            Updater up = T.Launcher(inside, srv.Url(name));
            Assert.False(up.Run());
            Assert.Equal(Updater.Failed, up.Phase);
        }
        // Neither run may write anything beside the install folder, ../disari.txt included.
        Assert.Equal(new[] { inside }, Directory.GetFileSystemEntries(box));
        // A chunk whose bytes do not match its sha is tried three times, then the run fails.
        string game = T.Game(), url = srv.Publish("bozukparca", game), bad = T.Temp();
        // The readme's chunk 0 is overwritten with 100 x's, so its bytes no longer match the sha
        // in the list.
        File.WriteAllText(Path.Combine(srv.Store, "bozukparca", "c", Updater.HashFile(Path.Combine(game, "oku beni.txt")), "0"), new string('x', 100));
        Updater u = T.Launcher(bad, url);
        Assert.False(u.Run());
        Assert.Equal(Updater.Failed, u.Phase);
        // Three tries log two retries, and the file never lands in the folder.
        Assert.Equal(2, Regex.Matches(T.Log(bad), "retry oku beni.txt").Count);
        Assert.False(File.Exists(Path.Combine(bad, "oku beni.txt")));
    }
}
