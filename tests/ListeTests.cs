using System.IO;
using System.Linq;
using Briberio;
using Xunit;

// The list formats: --parca's part tables as Parts.Parse reads them, and Manifest.Parse's rules.
[Collection("hepsi")]
public class ListeTests {
    static readonly string Sha = new string('a', 64);

    [Fact]
    public void Parca_writes_a_table_that_Parse_reads_back() {
        string d = T.Temp(), file = Path.Combine(d, "big.bin"), table = Path.Combine(d, "big.parts");
        File.WriteAllBytes(file, T.Random(3000000, 3));
        Assert.Equal(0, T.Main("--parca", file, table));
        Parts.Table t = Parts.Parse(File.ReadAllText(table), 3000000);
        Assert.NotNull(t);
        Assert.Equal("65536/262143/1048576", t.Key);
        Assert.True(t.Sha.Count > 2);
        // Offsets are running sums that end at the size.
        Assert.Equal(3000000L, t.Off.Last() + t.Len.Last());
        Assert.True(Enumerable.Range(1, t.Off.Count - 1).All(i => t.Off[i] == t.Off[i - 1] + t.Len[i - 1]));
    }

    [Fact]
    public void Parts_Parse_refuses_a_table_that_does_not_fit() {
        string head = "briberio-parts 1 65536 262144 1048576 10\n";
        Assert.NotNull(Parts.Parse(head + Sha + " 10\n", 10));
        Assert.Null(Parts.Parse(head + Sha + " 10\n", 11));                                                  // total is not the size
        Assert.Null(Parts.Parse(head + Sha + " 4\n" + Sha + " 5\n", 10));                                    // lengths do not add up
        Assert.Null(Parts.Parse(head.Replace(" 1 ", " 2 ") + Sha + " 10\n", 10));                            // another version
        Assert.Null(Parts.Parse(head.Replace("262144", "262143") + Sha + " 10\n", 10));                      // mask not a power of two
        Assert.Null(Parts.Parse(head.Replace("1048576", "33554432") + Sha + " 10\n", 10));                   // max over 16 MiB
        Assert.Null(Parts.Parse(head + "abc 10\n", 10));                                                     // not a sha
        Assert.Null(Parts.Parse("briberio-parts 1 1 2 4 10\n" + Sha + " 5\n" + Sha + " 5\n", 10));           // a piece over max
        Assert.Null(Parts.Parse(head.Replace(" 10\n", " 0\n"), 0));                                          // no pieces
    }

    [Fact]
    public void Manifest_Parse_rules() {
        string head = "briberio-exe 1\nbase http://h/c/\n", file = "file " + Sha + " 5 a/b c.txt\n";
        Assert.NotNull(Manifest.Parse(head + file));
        Assert.Null(Manifest.Parse("base http://h/c/\n" + file));                          // no "briberio-exe " line
        Assert.Null(Manifest.Parse("briberio-exe 1\n" + file));                            // no base
        Assert.Null(Manifest.Parse(head + "file " + Sha + " 5 ../x\n"));                    // no safe file
        Assert.Null(Manifest.Parse(head + file + "run /bin/sh\n"));                         // run not safe
        Assert.Null(Manifest.Parse(head + file + "chunk 0\n"));                             // no chunk size
        // Unsafe paths are dropped, a malformed parts line is ignored, later keys win, and the
        // "briberio-exe " line may stand anywhere.
        Manifest m = Manifest.Parse("base http://h/c/\r\n" + file + "file " + Sha + " 1 C:x\nfile " + Sha + " 1 /x\nfile " + Sha + " 1 \\x\n" +
                                    "parts ftp://h/p/ 5\nparts http://h/p/ -5\nrelease v1\nrelease v2\nbase http://g/c/\nbriberio-exe 1\n");
        Assert.Equal(new[] { "a/b c.txt" }, m.Files.Select(f => f.Path));
        Assert.Equal(5L, m.Files[0].Size);
        Assert.Null(m.PartBase);
        Assert.Equal("v2", m.Release);
        Assert.Equal("http://g/c/", m.Base);
        Assert.Equal("http://p/", Manifest.Parse(head + file + "parts http://p/ 7\n").PartBase);
    }
}
