using System;
using System.IO;

namespace Host;

/// <summary>
/// The start: `dotnet run --project host -- [root] [script]`. Loads the mod from root/BepInEx/plugins,
/// boots the stand-in game and sends each line of the script, or of standard input, to its console.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
        var session = Session.Start(root);
        TextReader input = args.Length > 1 ? new StreamReader(args[1]) : System.Console.In;
        string line;
        while (!session.Quit && (line = input.ReadLine()) != null)
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            session.Run(line);
        }
        return 0;
    }
}
