/*
 * Binds the mod's settings into the plugin's BepInEx config file and keeps a registry of them.
 * Each typed binder builds a description that carries the range, the restart note and the
 * server-sync flag, and Track then records the entry in All, and in Synced or NeedsRestart when
 * flagged. Live stores an action and runs it at once, then again on every setting change, file
 * reload or server sync, logging failures instead of throwing them. Recipe binds a recipe's
 * settings, BindRecipe pushes them into the game recipe through Live, and Markdown turns the
 * registry into the table the console command writes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TelneNia;

/// <summary>Typed binding helpers: every setting gets a description with its valid range and
/// whether the server overrules it, stations render as a dropdown, and recipes follow their
/// settings live via <see cref="Live"/>.</summary>
internal static class Cfg
{
    /// <summary>
    /// Set by the first Hook call, so the event handlers and the console command are added only
    /// once; each event then reruns every applier.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// Read on every use from MagicPlugin.Instance, so nothing can be bound before the plugin's
    /// Awake has set Instance.
    /// </summary>
    private static ConfigFile File => MagicPlugin.Instance.Config;

    /// <summary>Description with the parts BepInEx's settings window understands: the acceptable
    /// range and the admin-only flag.</summary>
    private static ConfigDescription Desc(string text, AcceptableValueBase range, bool synced) =>
        new(text + (synced ? " [Synced from the server]" : ""), range,
            new ConfigurationManagerAttributes { IsAdminOnly = synced });

    /// <summary>
    /// Entries are kept in registration order, and Markdown relies on that order to group rows by
    /// section. All gets every entry; the two sets get only the flagged ones.
    /// </summary>
    private static T Track<T>(T e, bool synced, bool restart) where T : ConfigEntryBase
    {
        All.Add(e);
        if (synced) Synced.Add(e);
        if (restart) NeedsRestart.Add(e);
        return e;
    }

    /// <summary>
    /// A restart-only setting gets " (restart)" appended before Desc adds the synced suffix, so a
    /// synced restart setting reads "text (restart) [Synced from the server]". Markdown strips both
    /// again. Synced defaults to true, so a setting is server-owned unless the caller says
    /// otherwise.
    /// </summary>
    public static ConfigEntry<float> F(string section, string key, float def, string desc,
        float min, float max, bool synced = true, bool restart = false) =>
        Track(File.Bind(section, key, def, Desc(desc + (restart ? " (restart)" : ""),
            new AcceptableValueRange<float>(min, max), synced)), synced, restart);

    /// <summary>
    /// Works like the float binder but with an integer range, for example 0 to 999 for recipe
    /// amounts.
    /// </summary>
    public static ConfigEntry<int> I(string section, string key, int def, string desc,
        int min, int max, bool synced = true, bool restart = false) =>
        Track(File.Bind(section, key, def, Desc(desc + (restart ? " (restart)" : ""),
            new AcceptableValueRange<int>(min, max), synced)), synced, restart);

    /// <summary>
    /// No range is attached, because a bool has only two values.
    /// </summary>
    public static ConfigEntry<bool> B(string section, string key, bool def, string desc,
        bool synced = true, bool restart = false) =>
        Track(File.Bind(section, key, def, Desc(desc + (restart ? " (restart)" : ""), null, synced)),
            synced, restart);

    /// <summary>
    /// Enum settings also get no value list here.
    /// </summary>
    public static ConfigEntry<T> E<T>(string section, string key, T def, string desc,
        bool synced = true, bool restart = false) where T : Enum =>
        Track(File.Bind(section, key, def, Desc(desc + (restart ? " (restart)" : ""), null, synced)),
            synced, restart);

    /// <summary>A crafting-station setting: server-owned and rendered as a dropdown of the stock
    /// stations.</summary>
    public static ConfigEntry<string> Station(string section, string key, string def, string desc) =>
        Track(File.Bind(section, key, def,
            Desc(desc + " Prefab name of the station.", new AcceptableValueList<string>(StationNames()), true))
        , true, false);

    /// <summary>
    /// The stock stations offered in the dropdown, which are also the acceptable values for every
    /// setting bound through Station.
    /// </summary>
    private static string[] StationNames() => new[]
    {
        CraftingStations.Workbench, CraftingStations.Forge, CraftingStations.Cauldron,
        CraftingStations.Stonecutter, CraftingStations.ArtisanTable, CraftingStations.BlackForge,
        CraftingStations.GaldrTable, CraftingStations.MeadKetill, CraftingStations.FoodPreparationTable,
    };

    /// <summary>Run an action now and again whenever a setting changes, the config is reloaded or
    /// the server's settings arrive.</summary>
    public static void Live(System.Action a)
    {
        // Hook runs first so the change events are wired before the action is stored and run once.
        Hook();
        Appliers.Add(a);
        // Run catches exceptions, so a failing action stops neither Live nor the actions after it
        // in ApplyAll.
        Run(a);
    }

    private static void Run(System.Action a)
    {
        // The warning key joins the exception type and message, so a failure that repeats on every
        // reapply is logged once per session unless verbose logging is on.
        try { a(); }
        catch (Exception e) { Log.WarnOnce("cfg:" + e.GetType().Name + e.Message, "applying config failed: " + e.Message); }
    }

    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        // The settings-table command is registered here, on the first Live call, and not when the
        // plugin starts.
        CommandManager.Instance.AddConsoleCommand(new DocCommand());
        File.SettingChanged += delegate { ApplyAll(); };
        File.ConfigReloaded += delegate { ApplyAll(); };
        // When the server's settings arrive they replace the synced values, so every applier runs
        // again to push them into the game.
        SynchronizationManager.OnConfigurationSynchronized += delegate { ApplyAll(); };
    }

    /// <summary>Run every queued action again.</summary>
    public static void ApplyAll()
    {
        // Appliers run in the order they were added.
        foreach (System.Action a in Appliers)
            Run(a);
    }

    /// <summary>
    /// Binds Station, StationLevel and the per-item entries under one section. With upgrades false
    /// no PerLevel entry is bound, and the default per-level amount is kept.
    /// </summary>
    public static RecipeCfg Recipe(string section, string station, int level, RequirementConfig[] defaults, bool upgrades = true)
    {
        var r = new RecipeCfg();
        r.StationEntry = Station(section, "Station", station, "Crafting station for this recipe.");
        r.Level = I(section, "StationLevel", level, "Crafting station level needed.", 1, 10);
        var reqs = new List<RequirementConfig>();
        foreach (RequirementConfig def in defaults)
        {
            // The amount key is the item's name. For example, a default of 10 Wood binds the key
            // Wood with default 10 and range 0 to 999, and the per-level key adds the suffix
            // PerLevel.
            ConfigEntry<int> a = I(section, def.Item, def.Amount, "Amount of " + def.Item + " needed (0 = not needed).", 0, 999);
            ConfigEntry<int> p = upgrades ? I(section, def.Item + "PerLevel", def.AmountPerLevel, "Extra " + def.Item + " per upgrade level.", 0, 999) : null;
            r.Amounts.Add(a);
            // Amounts, PerLevel and Items are filled together, so one index names the same item in
            // all three lists; PerLevel holds null when upgrades are off.
            r.PerLevel.Add(p);
            r.Items.Add(def.Item);
            // These requirements take the values current at bind time. Later changes reach the
            // game only through BindRecipe's applier.
            reqs.Add(new RequirementConfig
            {
                Item = def.Item,
                Amount = a.Value,
                AmountPerLevel = p != null ? p.Value : def.AmountPerLevel,
                Recover = def.Recover,
            });
        }
        r.Requirements = reqs.ToArray();
        return r;
    }

    /// <summary>Make a custom item's crafting follow the config from now on (see <see cref="Recipe"/>).
    /// Requirements are matched by their item's prefab name; a station that cannot be found leaves
    /// the recipe's station as it was.</summary>
    public static void BindRecipe(CustomItem item, RecipeCfg r)
    {
        // Without a recipe there is nothing to update, so no applier is registered.
        if (item == null || r == null || item.Recipe == null) return;
        Live(delegate
        {
            global::Recipe recipe = item.Recipe.Recipe;
            if (recipe == null || recipe.m_resources == null) return;
            foreach (Piece.Requirement res in recipe.m_resources)
            {
                // A requirement whose item is not in the config lists keeps its amounts.
                int i = res != null && res.m_resItem != null ? r.Items.IndexOf(ResName(res.m_resItem)) : -1;
                if (i < 0) continue;
                res.m_amount = r.Amounts[i].Value;
                // Skipped when the recipe was bound without upgrade settings.
                if (r.PerLevel[i] != null) res.m_amountPerLevel = r.PerLevel[i].Value;
            }
            recipe.m_minStationLevel = r.Level.Value;
            string want = r.Station;
            // An empty station setting clears the station and skips the prefab lookup.
            if (string.IsNullOrEmpty(want)) { recipe.m_craftingStation = null; return; }
            GameObject sp = SafePrefab(want);
            var cs = sp != null ? sp.GetComponent<CraftingStation>() : null;
            // When the prefab is missing or has no CraftingStation, the recipe keeps the station
            // it had.
            if (cs != null) recipe.m_craftingStation = cs;
        });
    }

    /// <summary>The name Piece.Requirement entries are matched by: the prefab's own name.</summary>
    private static string ResName(ItemDrop item)
    {
        // Works from the GameObject name: JVLmock_Wood gives Wood, and Wood stays Wood.
        string raw = item.gameObject.name;
        // Jotunn mock references carry a prefix: strip it so the names match.
        return raw.StartsWith("JVLmock_")
            ? raw.Substring("JVLmock_".Length) : raw;
    }

    private static GameObject SafePrefab(string name)
    {
        // Any exception from the cache lookup becomes null, which BindRecipe treats as a station
        // that was not found.
        try { return PrefabManager.Cache.GetPrefab<GameObject>(name); }
        catch { return null; }
    }

    // A table of every entry, with its default and what it does.
    public static string Markdown()
    {
        var s = new StringBuilder();
        string section = null;
        foreach (ConfigEntryBase e in All)
        {
            // A heading starts whenever the section differs from the previous row's, so entries of
            // one section that were registered apart produce that heading twice.
            if (e.Definition.Section != section)
            {
                section = e.Definition.Section;
                s.Append("\n### ").Append(section).Append("\n\n| Key | Default | Range | Synced | Restart | What it does |\n|---|---|---|---|---|---|\n");
            }
            string range = "";
            AcceptableValueBase av = e.Description.AcceptableValues;
            // Strips the library's range prefixes and turns pipes into slashes so that a value
            // cannot break the table's columns.
            if (av != null)
                range = av.ToDescriptionString().Replace("# Acceptable value range: ", "")
                    .Replace("# Acceptable values: ", "").Replace("|", "/");
            // The synced and restart suffixes are removed here because those facts have their own
            // columns.
            string desc = e.Description.Description
                .Replace(" [Synced from the server]", "").Replace(" (restart)", "")
                .Replace("|", "/").Replace("\n", " ");
            // Entries that need no restart show "live", since their appliers rerun on every
            // change.
            s.Append("| `").Append(e.Definition.Key).Append("` | ").Append(e.DefaultValue)
                .Append(" | ").Append(range).Append(" | ").Append(Synced.Contains(e) ? "yes" : "no")
                .Append(" | ").Append(NeedsRestart.Contains(e) ? "yes" : "live")
                .Append(" | ").Append(desc).Append(" |\n");
        }
        return s.ToString();
    }

    private static readonly List<System.Action> Appliers = new();
    internal static readonly List<ConfigEntryBase> All = new();
    internal static readonly HashSet<ConfigEntryBase> Synced = new();
    internal static readonly HashSet<ConfigEntryBase> NeedsRestart = new();

    /// <summary>
    /// Holds one recipe's entries. Station reads the current value of StationEntry each time it is
    /// accessed.
    /// </summary>
    public class RecipeCfg
    {
        public ConfigEntry<string> StationEntry;
        public ConfigEntry<int> Level;
        public string Station => StationEntry.Value;
        public RequirementConfig[] Requirements;
        public readonly List<ConfigEntry<int>> Amounts = new();
        public readonly List<ConfigEntry<int>> PerLevel = new();
        public readonly List<string> Items = new();
    }

    /// <summary>Console command that writes the settings table next to the config file.</summary>
    private class DocCommand : ConsoleCommand
    {
        public override string Name => "magic_configdoc";

        public override string Help => "Eitrbound: write a table of every config entry to BepInEx/config";

        public override void Run(string[] args)
        {
            // Replaces the config file's extension, so the table sits beside the config and is
            // overwritten on each run.
            string path = System.IO.Path.ChangeExtension(File.ConfigFilePath, ".reference.md");
            // The count covers only the entries bound through this class.
            System.IO.File.WriteAllText(path, "# Eitrbound config (" + All.Count + " entries from this mod's tables)\n" + Markdown());
            global::Console.instance?.Print("magic_configdoc: written to " + path);
        }
    }
}
