/*
 * Drives LauncherForm on the test thread. --resim runs through T.Main, and live forms are shown
 * and pumped with T.Pump until a condition on the Updater or a control holds. Controls are found
 * by their text through Program.T, so lookups follow whichever language the program picks.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Briberio;
using Xunit;

// The window: --resim's screens, the setup page's install, and Play after an update.
[Collection("hepsi")]
public class PencereTests {
    readonly Sunucu srv;
    public PencereTests(Sunucu srv) { this.srv = srv; }

    [Fact]
    public void Resim_writes_three_screens() {
        string d = T.Temp();
        // With --kurdeneme the run writes three pictures, ekran_1 to ekran_3, named after
        // ekran.png.
        Assert.Equal(0, T.Main("--resim", Path.Combine(d, "ekran.png"), "--kurdeneme", d));
        byte[][] shots = Enumerable.Range(1, 3).Select(i => File.ReadAllBytes(Path.Combine(d, "ekran_" + i + ".png"))).ToArray();
        Assert.All(shots, s => Assert.Equal(0x89, s[0]));
        // Downloading, up to date and setup are three different pictures.
        Assert.False(shots[0].SequenceEqual(shots[1]) || shots[1].SequenceEqual(shots[2]) || shots[0].SequenceEqual(shots[2]));
    }

    [Fact]
    public void Setup_page_installs_then_runs_the_update() {
        string root = T.Temp(), dir = Path.Combine(root, "oyun");
        // TestRoot and AutoClick are static, so the finally block resets them for the other tests
        // in the collection.
        Install.TestRoot = root;
        Program.AutoClick = true;
        // No folder yet: the setup page supplies it, and AutoClick presses Install once the form
        // is shown.
        Updater up = T.Launcher(null, srv.Publish("kurulum", T.Game()));
        try {
            using (var f = new LauncherForm(up, true, new Setup(dir))) {
                f.Show();
                T.Pump(() => up.Phase == Updater.Ready || up.Phase == Updater.Failed);
            }
        } finally { Program.AutoClick = false; Install.TestRoot = null; T.Forget(); }
        Assert.Equal(Updater.Ready, up.Phase);
        Assert.Equal(dir, up.Dir);
        Assert.Equal(Path.Combine(dir, "LorleVio.exe"), up.Me);
        // The install copies the running launcher into the new folder as LorleVio.exe.
        T.Same(T.Exe, up.Me);
        Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, ".briberio", "dosyalar.txt")).Length);
    }

    [Fact]
    public void Try_again_after_a_failed_run_runs_it_again() {
        string dir = T.Temp();
        Updater up = T.Launcher(dir, T.Down);
        using (var f = new LauncherForm(up, true, null)) {
            f.Show();
            Button again = T.Find<Button>(f, b => b.Text == Program.T("TEKRAR DENE", "TRY AGAIN"));
            T.Pump(() => again.Visible);
            Assert.Equal(Updater.Failed, up.Phase);
            again.PerformClick();
            // A second "list: " line in the log shows the click started another run.
            T.Pump(() => T.Log(dir).Split('\n').Count(l => l.Contains("list: ")) == 2);
        }
    }

    [Fact]
    public void Play_starts_the_game_in_its_folder_with_dx11() {
        string dir = T.Temp();
        Updater up = T.Launcher(dir, srv.Publish("oyna", T.Game()));
        using (var f = new LauncherForm(up, true, null)) {
            f.Show();
            // The timer shows the finished run as a full bar.
            T.Pump(() => up.Phase == Updater.Ready && T.Find<ProgressBar>(f, b => true).Value == 1000);
            T.Find<CheckBox>(f, c => c.Text == Program.T("DirectX 11 ile aç", "Start with DirectX 11")).Checked = true;
            Button play = T.Find<Button>(f, b => b.Text == Program.T("OYNA", "PLAY"));
            Assert.True(play.Enabled);
            play.PerformClick();
        }
        // Ticking the box must have been saved as dx11=1.
        Assert.Contains("dx11=1", File.ReadAllText(Path.Combine(dir, ".briberio", "ayarlar.txt")));
        string started = Path.Combine(dir, "oyun_baslatildi.txt");
        // The game writes this file itself, so the test waits until its last line is complete
        // before reading the folder and argument it received.
        T.Until(() => File.Exists(started) && File.ReadAllText(started).EndsWith("\n"));
        Assert.Equal(new[] { dir, "-force-d3d11" }, File.ReadAllLines(started));
    }
}
