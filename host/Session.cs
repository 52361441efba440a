using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace Host;

/// <summary>
/// One running game: the mod loader's part (plugins loaded before the game's code runs), the game's boot,
/// the frames at 50 a second of game time, and the game console's own commands.
/// </summary>
public sealed class Session
{
    public const float FrameTime = 0.02f;
    public string Root { get; private set; }
    public bool Quit { get; private set; }
    public static Session Current { get; private set; }

    public static Session Start(string root)
    {
        root = Path.GetFullPath(root);
        string plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        string built = Path.Combine(AppContext.BaseDirectory, "plugins", "TelneNia.dll");
        if (File.Exists(built)) File.Copy(built, Path.Combine(plugins, "TelneNia.dll"), true);

        var s = new Session { Root = root };
        Current = s;
        Paths.SetRoot(root);
        // As under BepInEx: the plugins' Awake (and so their patches) run before the game's own code.
        Chainloader.LoadPlugins(plugins);
        StandInGame.Boot(root);
        s.Frames(1);
        // As in the game: the mods register on the vanilla prefabs (the main menu), then the world loads.
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        StandInGame.LoadWorld();
        StandInGame.SpawnLocalPlayer();
        s.Frames(5);
        Commands.Register(s);
        return s;
    }

    /// <summary>Runs n frames of game time.</summary>
    public void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandIn.Frame(FrameTime);
    }

    public void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)));

    /// <summary>A line typed into the game's console.</summary>
    public void Run(string line)
    {
        if (line.Trim() == "quit") { Quit = true; return; }
        global::Console.instance.TryRunCommand(line);
    }

    internal void Stop() => Quit = true;

    internal static void Print(string text) => global::Console.instance.Print(text);
}
