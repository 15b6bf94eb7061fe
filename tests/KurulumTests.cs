using System.IO;
using Briberio;
using Microsoft.Win32;
using Xunit;

// Install, remove, hand-over and the start folder, each through LorleVio.exe as a user runs it,
// with --kurdeneme so that only the test registry key and folders are touched.
[Collection("hepsi")]
public class KurulumTests {
    readonly Sunucu srv;
    public KurulumTests(Sunucu srv) { this.srv = srv; }

    [Fact]
    public void Kur_installs_and_updates_then_kaldir_removes_it_all() {
        string root = T.Temp(), dir = Path.Combine(root, "Briberio"), exe = Path.Combine(dir, "LorleVio.exe");
        try {
            Assert.Equal(0, T.Mono(T.Exe, "--kur", dir, "--kurdeneme", root, "--sessiz", "--liste", srv.Publish("kur", T.Game())).Item1);
            T.Same(T.Exe, exe);
            Assert.True(File.Exists(Path.Combine(dir, "Briberio_Data", "sharedassets0.assets")));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Briberio\BaslaticiDeneme")) {
                Assert.Equal(dir, k.GetValue("Klasor"));
                Assert.Equal("", k.GetValue("Kisayollar"));   // no COM here, so no shortcut was made
                using (RegistryKey u = k.OpenSubKey("Uninstall")) Assert.Equal("\"" + exe + "\" --kaldir", u.GetValue("UninstallString"));
            }
            T.Put(Path.Combine(dir, "Briberio.exe.indiriliyor"), new byte[1]);
            var r = T.Mono(exe, "--kaldir", "--sessiz", "--kurdeneme", root);
            Assert.Equal(0, r.Item1);
            Assert.Contains("removed 4 files from " + dir, r.Item2);
            // What stays is the launcher, which Windows' cmd.exe deletes after this process ends.
            Assert.Equal(new[] { exe }, Directory.GetFileSystemEntries(dir));
            Assert.Equal(1, T.Mono(exe, "--kaldir", "--sessiz", "--kurdeneme", root).Item1);   // nothing installed
            // A folder that cannot be made.
            File.WriteAllText(Path.Combine(root, "dosya"), "");
            r = T.Mono(T.Exe, "--kur", Path.Combine(root, "dosya"), "--kurdeneme", root, "--sessiz");
            Assert.Equal(1, r.Item1);
            Assert.Contains("install failed: ", r.Item2);
        } finally { T.Forget(); }
    }

    [Fact]
    public void A_launcher_elsewhere_hands_over_to_the_registered_install() {
        string root = T.Temp(), dir = Path.Combine(root, "Briberio"), other = Path.Combine(root, "indirilenler"), url = srv.Publish("devret", T.Game());
        try {
            Assert.Equal(0, T.Mono(T.Exe, "--kur", dir, "--kurdeneme", root, "--sessiz", "--liste", url).Item1);
            File.Delete(Path.Combine(dir, "LorleVio.exe"));
            File.Delete(Path.Combine(dir, "baslatici_kayit.txt"));
            Directory.CreateDirectory(other);
            File.Copy(T.Exe, Path.Combine(other, "LorleVio.exe"));
            // The copy it starts inherits this output and ends it.
            var r = T.Mono(Path.Combine(other, "LorleVio.exe"), "--sessiz", "--kurdeneme", root, "--liste", url);
            Assert.Equal(0, r.Item1);
            T.Same(T.Exe, Path.Combine(dir, "LorleVio.exe"));
            Assert.Contains("folder " + dir, r.Item2);
            Assert.EndsWith("ready", T.Log(dir).Trim());
            Assert.Equal(new[] { Path.Combine(other, "LorleVio.exe") }, Directory.GetFileSystemEntries(other));
        } finally { T.Forget(); }
    }

    [Fact]
    public void The_start_folder_is_picked_in_Mains_order() {
        string root = T.Temp(), own = Path.Combine(root, "a"), sub = Path.Combine(root, "b"), none = Path.Combine(root, "c");
        foreach (string d in new[] { own, sub, none }) T.Put(Path.Combine(d, "LorleVio.exe"), File.ReadAllBytes(T.Exe));
        // Its own folder holds the game: it wins, a leftover "Briberio Oyun" and the .eski.exe go.
        T.Put(Path.Combine(own, "Briberio.exe"), new byte[0]);
        T.Put(Path.Combine(own, "LorleVio.eski.exe"), new byte[0]);
        T.Put(Path.Combine(own, "Briberio Oyun", "kalinti", "x.txt"), new byte[0]);
        T.Put(Path.Combine(own, "Briberio Oyun", "y.txt"), new byte[0]);
        // Else its "Briberio Oyun" subfolder with the game; else, silent, that subfolder anew.
        T.Put(Path.Combine(sub, "Briberio Oyun", "Briberio.exe"), new byte[0]);
        string down = T.Down;
        Assert.Equal(0, T.Mono(Path.Combine(own, "LorleVio.exe"), "--sessiz", "--kurdeneme", root, "--liste", down).Item1);
        Assert.Equal(0, T.Mono(Path.Combine(sub, "LorleVio.exe"), "--sessiz", "--kurdeneme", root, "--liste", down).Item1);
        Assert.Equal(1, T.Mono(Path.Combine(none, "LorleVio.exe"), "--sessiz", "--kurdeneme", root, "--liste", down).Item1);
        Assert.True(File.Exists(Path.Combine(own, "baslatici_kayit.txt")));
        Assert.False(Directory.Exists(Path.Combine(own, "Briberio Oyun")));
        Assert.False(File.Exists(Path.Combine(own, "LorleVio.eski.exe")));
        Assert.True(File.Exists(Path.Combine(sub, "Briberio Oyun", "baslatici_kayit.txt")));
        Assert.True(File.Exists(Path.Combine(none, "Briberio Oyun", "baslatici_kayit.txt")));
    }
}
