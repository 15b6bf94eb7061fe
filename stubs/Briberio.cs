// Stand-in for the game's Briberio.exe (a Unity build, not part of this project): it writes the
// folder it was started in and its arguments to oyun_baslatildi.txt beside itself, so that Play
// and -force-d3d11 can be seen. Built with: mcs -out:Briberio.exe stubs/Briberio.cs
using System;
using System.IO;

static class Oyun {
    static void Main(string[] args) {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oyun_baslatildi.txt"), Environment.CurrentDirectory + "\n" + string.Join(" ", args) + "\n");
    }
}
