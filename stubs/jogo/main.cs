// Stand-in for the game client (main.exe), a host program that is not rebuilt here: it writes the
// arguments it was started with to main.args.txt beside it and exits.
using System;
using System.IO;

static class Jogo
{
    static void Main(string[] args) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "main.args.txt"), string.Join(" ", args)); }
}
