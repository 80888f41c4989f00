using System;
using System.IO;
using System.Linq;

namespace HoeCam.Example;

/// <summary>
/// dotnet run --project example -- [script.txt] [--config DIR] [--buildcamera] [--instaport] [--batch]
/// Plays the loader and the game's frame loop on an input script read from the file or standard input.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string Option(string name) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }
        string config = Option("--config");
        string file = args.Where((arg, i) => !arg.StartsWith("--") && (i == 0 || args[i - 1] != "--config")).FirstOrDefault();
        string script = file != null ? File.ReadAllText(file) : System.Console.In.ReadToEnd();
        using var host = new Host(config, args.Contains("--buildcamera"), args.Contains("--instaport"), args.Contains("--batch"), System.Console.WriteLine);
        host.Run(script);
        return 0;
    }
}
