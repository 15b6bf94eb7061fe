using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Briberio;
using Xunit;

// One collection: the tests share the stand-in server and the test registry key, so they run one at a time.
[CollectionDefinition("hepsi")]
public class Hepsi : ICollectionFixture<Sunucu> { }

// The stand-in release server (stubs/sunucu.sh) on a free loopback port, for the whole run.
public class Sunucu : IDisposable {
    public readonly string Store = T.Temp();
    readonly int port = T.FreePort();
    readonly Process nginx;

    public Sunucu() {
        nginx = Process.Start(new ProcessStartInfo("bash", T.Q(Path.Combine(T.Repo, "stubs", "sunucu.sh")) + " " + T.Q(Store) + " " + port) { UseShellExecute = false });
        T.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; } });
    }

    public string Url(string name) { return "http://127.0.0.1:" + port + "/" + name + "/latest.txt"; }

    // Publishes a game folder under name with stubs/yayinla.sh; returns its list's address.
    public string Publish(string name, string game, string launcher = null, string release = "v1") {
        var p = new ProcessStartInfo("bash", string.Join(" ", new[] { Path.Combine(T.Repo, "stubs", "yayinla.sh"), game, Path.Combine(Store, name), "http://127.0.0.1:" + port + "/" + name, launcher ?? "" }.Select(T.Q))) { UseShellExecute = false };
        p.EnvironmentVariables["LORLEVIO"] = T.Exe;
        p.EnvironmentVariables["RELEASE"] = release;
        var sh = Process.Start(p);
        sh.WaitForExit();
        Assert.Equal(0, sh.ExitCode);
        return Url(name);
    }

    public void Dispose() { try { nginx.Kill(); } catch { } }
}

static class T {
    public static readonly string Exe = typeof(Program).Assembly.Location;
    public static readonly string Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
    static string Up(string d) { return File.Exists(Path.Combine(d, "LorleVio.csproj")) ? d : Up(Path.GetDirectoryName(d.TrimEnd('/'))); }

    public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "briberio-test", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    public static string Q(string s) { return "\"" + s + "\""; }
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    public static string Down { get { return "http://127.0.0.1:" + FreePort() + "/latest.txt"; } }

    // Program.Main in this process.
    public static int Main(params string[] args) { return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }

    // A launcher run as a user runs it: its own process under mono. Returns the exit code and what it printed.
    public static Tuple<int, string> Mono(string exe, params string[] args) {
        var p = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(Q))) { UseShellExecute = false, RedirectStandardOutput = true });
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return Tuple.Create(p.ExitCode, o);
    }

    public static void Until(Func<bool> ok, int seconds = 60) {
        for (var end = DateTime.Now.AddSeconds(seconds); !ok(); Thread.Sleep(50)) Assert.True(DateTime.Now < end, "timed out");
    }

    // Pumps the window's messages until ok.
    public static void Pump(Func<bool> ok) { Until(() => { Application.DoEvents(); return ok(); }); }

    public static void Put(string path, byte[] data) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); }
    public static byte[] Random(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    // A game folder: the stand-in Briberio.exe, a file above the parts minimum, and two small ones.
    public static string Game() {
        string d = Temp();
        var mcs = Process.Start(new ProcessStartInfo("mcs", "-out:" + Q(Path.Combine(d, "Briberio.exe")) + " " + Q(Path.Combine(Repo, "stubs", "Briberio.cs"))) { UseShellExecute = false });
        mcs.WaitForExit();
        Put(Path.Combine(d, "Briberio_Data", "sharedassets0.assets"), Random(3000000, 1));
        Put(Path.Combine(d, "Briberio_Data", "app.info"), new byte[] { 66, 10 });
        Put(Path.Combine(d, "oku beni.txt"), Random(100, 2));
        return d;
    }

    public static Updater Launcher(string dir, string url) { return new Updater { Dir = dir, ListUrl = url, NoSelfUpdate = true, Args = new string[0], Me = Exe }; }
    public static string Log(string dir) { using (var s = new FileStream(Path.Combine(dir, "baslatici_kayit.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return new StreamReader(s).ReadToEnd(); }
    public static void Same(string a, string b) { Assert.Equal(Updater.HashFile(a), Updater.HashFile(b)); }

    public static T2 Find<T2>(Control c, Func<T2, bool> ok) where T2 : Control {
        foreach (Control x in c.Controls) { var f = x as T2 != null && ok((T2)x) ? (T2)x : Find(x, ok); if (f != null) return f; }
        return null;
    }

    // Drops the test registry key that --kurdeneme installs write.
    public static void Forget() { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Briberio\BaslaticiDeneme", false); }
}
