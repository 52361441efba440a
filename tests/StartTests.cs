/*
 * Tests the mod's start-up, its settings and how they are applied live, its log, its English text,
 * its Harmony patches and its console commands, using the Game harness. Each test begins with
 * Game.Fresh. A test takes Game.Mark before the step it checks and then reads only the text
 * printed after that mark with Game.Printed. Private fields and methods are reached by name
 * through the reflection helpers Get and Call. Tests that change settings, files, game objects or
 * shared collections put them back in finally blocks, so later tests start from the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TelneNia;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Start, configuration, log and console commands.</summary>
public class StartTests
{
    /// <summary>
    /// Reads a field of any visibility, static or instance, by name. Pass null as on for a static
    /// field. If no field has that name, GetField returns null and the call throws a
    /// NullReferenceException.
    /// </summary>
    internal static T Get<T>(Type t, string field, object on = null) =>
        (T)t.GetField(field, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(on);

    /// <summary>
    /// Invokes a method of any visibility by name. Exceptions the method throws come back wrapped
    /// in a TargetInvocationException. GetMethod without parameter types throws if the name is
    /// overloaded.
    /// </summary>
    internal static object Call(Type t, string method, object on, params object[] args) =>
        t.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(on, args);

    /// <summary>
    /// Returns the item's shared data, the object the config appliers write into. A test can
    /// overwrite one of its fields and then check whether an applier writes the value back.
    /// </summary>
    internal static ItemDrop.ItemData.SharedData Shared(string prefab) =>
        ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

    /// <summary>
    /// Throws if no recipe makes the prefab. If several do, the first one is returned, whether or
    /// not it is enabled.
    /// </summary>
    internal static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == prefab);

    private static ConfigFile Config => MagicPlugin.Instance.Config;

    [Fact]
    public void LoaderFindsThePluginWithItsIdentityAndGate()
    {
        Game.Fresh();
        // The indexer is keyed by plugin GUID and throws if the plugin was not loaded.
        var info = Chainloader.PluginInfos["PeltaLix.Eitrbound"];
        Assert.Equal("Eitrbound", info.Metadata.Name);
        Assert.Equal("0.8.8", info.Metadata.Version.ToString());
        Assert.Same(typeof(MagicPlugin).Assembly, info.Instance.GetType().Assembly);
        // A hard dependency makes the loader refuse to start the plugin when Jotunn is absent.
        Assert.Contains(info.Dependencies, d => d.DependencyGUID == "com.jotunn.jotunn" && d.Flags == BepInEx.BepInDependency.DependencyFlags.HardDependency);
        var net = typeof(MagicPlugin).GetCustomAttribute<Jotunn.Utils.NetworkCompatibilityAttribute>();
        // Every client must have the mod, with the same version up to the minor number. Synced
        // settings can only ever be changed by an admin.
        Assert.Equal(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, net.EnforceModOnClients);
        Assert.Equal(Jotunn.Utils.VersionStrictness.Minor, net.EnforceSameVersion);
        Assert.Equal(Jotunn.Utils.AdminOnlyStrictness.Always, typeof(MagicPlugin).GetCustomAttribute<Jotunn.Utils.SynchronizationModeAttribute>().EnforceAdminOnly);
    }

    [Fact]
    public void LegacySettingsAreCopiedOnFirstStart()
    {
        Game.Fresh();
        // Printed(0) returns everything printed since the start, so it includes the copy done
        // while Game.Fresh started the mod.
        Assert.Contains("copied settings from PeltaLix.MagicalAdditions.cfg to PeltaLix.Eitrbound.cfg", Game.Printed(0));
        // The invariant culture makes the decimal point parse the same way under any system
        // locale.
        Assert.Equal(float.Parse(Game.LegacyPanelX, System.Globalization.CultureInfo.InvariantCulture), MagicPlugin.GrimoirePanelX.Value);
        int m = Game.Mark();
        // The mod's own file now exists, so running the migration a second time must not copy
        // again.
        Call(typeof(MagicPlugin), "MigrateLegacyConfig", MagicPlugin.Instance);
        Assert.DoesNotContain("copied settings", Game.Printed(m));
    }

    [Fact]
    public void FirstLegacyIdInOrderWins()
    {
        Game.Fresh();
        string dir = Path.GetDirectoryName(Config.ConfigFilePath);
        // The backup keeps the mod's own file so the finally block can restore it. The second path
        // is another legacy file name.
        string own = Config.ConfigFilePath, backup = own + ".ta-bak", second = Path.Combine(dir, "PeltaLix.MagicalEditions.cfg");
        File.Copy(own, backup, true);
        try
        {
            // The second legacy file holds 0.7, unlike the first legacy file. Deleting the mod's
            // own file on the next line is what makes the migration run.
            File.WriteAllText(second, "[Grimoire]\nSpellPanelX = 0.7\n");
            File.Delete(own);
            int m = Game.Mark();
            Call(typeof(MagicPlugin), "MigrateLegacyConfig", MagicPlugin.Instance);
            Assert.Contains("copied settings from PeltaLix.MagicalAdditions.cfg", Game.Printed(m));
            // The value is 0.5 and not 0.7, so the MagicalAdditions file was used and the second
            // legacy file was ignored.
            Assert.Equal(0.5f, MagicPlugin.GrimoirePanelX.Value);
        }
        finally
        {
            File.Copy(backup, own, true);
            File.Delete(backup);
            File.Delete(second);
            // Reload brings the in-memory entries back in line with the restored file.
            Config.Reload();
        }
    }

    [Fact]
    public void ClientSettingsAreBoundOutsideCfgWithTheirDefaults()
    {
        Game.Fresh();
        (ConfigEntryBase e, object def)[] client =
        {
            (MagicPlugin.VerboseLog, false), (MagicPlugin.EnableTestCommands, false),
            (MagicPlugin.GrimoireCastKey, new KeyboardShortcut(KeyCode.G)), (MagicPlugin.GrimoireWheelHold, 0.25f),
            (MagicPlugin.GrimoirePanel, true), (MagicPlugin.GrimoirePanelX, 0.012f), (MagicPlugin.GrimoirePanelY, 0.125f),
            (MagicPlugin.Scheme, MagicPlugin.ControlScheme.Cycle), (MagicPlugin.CycleKey, new KeyboardShortcut(KeyCode.G)),
            (MagicPlugin.CycleBackKey, new KeyboardShortcut(KeyCode.None)), (MagicPlugin.SecondaryCastKey, new KeyboardShortcut(KeyCode.Mouse3)),
            (MagicPlugin.CrystalsGlow, true), (MagicPlugin.CustomWandAnimations, false),
        };
        foreach (var (e, def) in client)
        {
            Assert.Equal(def, e.DefaultValue);
            // Client settings are bound apart from the Cfg tables. They carry no synced mark, and
            // the magic_configdoc reference table leaves them out.
            Assert.DoesNotContain(e, Cfg.All);
            Assert.DoesNotContain("[Synced from the server]", e.Description.Description);
        }
        // One section name per tuple, in tuple order: two Debug, five Grimoire, four Controls, one
        // Crystals and one Animations, 13 in all.
        Assert.Equal(new[] { "Debug", "Debug", "Grimoire", "Grimoire", "Grimoire", "Grimoire", "Grimoire", "Controls", "Controls", "Controls", "Controls", "Crystals", "Animations" },
            client.Select(c => c.e.Definition.Section));
    }

    [Fact]
    public void RegistrationRunsInOrderAndReportsItsCounts()
    {
        Game.Fresh();
        string all = Game.Printed(0);
        // The summary is built from the live counts, so it matches whatever was registered. The
        // balance profile Auto resolves to Vanilla because the other mod named in the line is not
        // loaded.
        string summary = $"Eitrbound 0.8.8: {TelneNia.Items.ItemKit.Added} items, {TelneNia.Spells.SpellBook.Count} spells, " +
                         $"{Cfg.All.Count} config entries ({Cfg.Synced.Count} synced from the server); balance profile Auto -> Vanilla (Path of Valheiman not found)";
        Assert.Contains(summary, all);
        // Keeps the output up to and including the summary, so only start-up text is checked.
        string boot = all.Substring(0, all.IndexOf(summary, StringComparison.Ordinal) + summary.Length);
        // Lower bounds only: more than 50 items and more than 800 synced entries.
        Assert.True(TelneNia.Items.ItemKit.Added > 50 && Cfg.Synced.Count > 800);
        int formations = boot.IndexOf("MagicMistheartFormationGrown: formation model", StringComparison.Ordinal);
        int pass = boot.IndexOf("balance pass 1:", StringComparison.Ordinal);
        // The formation log comes before balance pass 1, which comes before the summary. A missing
        // line gives -1, which fails one of these comparisons.
        Assert.True(formations >= 0 && formations < pass && pass < boot.IndexOf(summary, StringComparison.Ordinal));
        // A step that throws prints "registering … failed", so this means no step failed during
        // start-up.
        Assert.DoesNotContain("failed", boot);
        // The steps as the registration runs them: each Step's name with the method it is handed.
        string last = null;
        var steps = new System.Collections.Generic.List<string>();
        // Walks the method's IL. Each string load becomes the pending step name. The next ldftn,
        // which loads the delegate's method, pairs with it. For example, "asset bundles" followed
        // by ldftn Bundles.Load gives "asset bundles Bundles.Load".
        foreach (var i in PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(MagicPlugin), "OnVanillaPrefabsAvailable")))
            if (i.operand is string s) last = s;
            else if (i.opcode == System.Reflection.Emit.OpCodes.Ldftn && last != null)
            {
                steps.Add(last + " " + ((MethodInfo)i.operand).DeclaringType.Name + "." + ((MethodInfo)i.operand).Name);
                // Clearing the name means an ldftn with no new string before it is not recorded.
                last = null;
            }
        // Fourteen steps in order: asset bundles and effects first, then the biomes, and balance
        // last.
        Assert.Equal(new[] { "asset bundles Bundles.Load", "spell effects SpellFx.Register", "cast steps CastSteps.Bind", "balance settings Balance.Bind",
            "Meadows Meadows.Register", "Black Forest BlackForest.Register", "Swamp Swamp.Register", "Mountain Mountain.Register", "Plains Plains.Register",
            "Mistlands Mistlands.Register", "wand size WandSize.Apply", "crystal formations CrystalFormations.Register", "Grimoire GrimoireBook.Register",
            "balance Balance.Register" }, steps);
        // With SaveOnConfigSet on, each set value is written to the file, so the file on disk
        // reflects registration.
        Assert.True(Config.SaveOnConfigSet);
        string file = File.ReadAllText(Config.ConfigFilePath);
        Assert.Contains("AppliedBalancePass = 1", file);
        Assert.Contains("[Mistlands.RoyalMistCustard]", file);
    }

    [Fact]
    public void AFailingStepIsLoggedAndTheNextRuns()
    {
        Game.Fresh();
        int m = Game.Mark();
        bool next = false;
        // Step is static, so the target is null. Step catches the exception and logs it. If it let
        // the exception escape, Invoke would rethrow it and the next step would never run.
        Call(typeof(MagicPlugin), "Step", null, "ta broken step", (Action)(() => throw new InvalidOperationException("ta boom")));
        Call(typeof(MagicPlugin), "Step", null, "ta next step", (Action)(() => next = true));
        Assert.Contains("registering ta broken step failed: System.InvalidOperationException: ta boom", Game.Printed(m));
        Assert.True(next);
    }

    [Fact]
    public void EntriesCarryRangeSyncAndRestartMarks()
    {
        Game.Fresh();
        var tea = TelneNia.Biomes.Meadows.MeadowsConfig.TeaEitr;
        // Synced entries get the server mark appended to their description.
        Assert.EndsWith("Eitr from the tea. [Synced from the server]", tea.Description.Description);
        var range = Assert.IsType<AcceptableValueRange<float>>(tea.Description.AcceptableValues);
        Assert.Equal((0f, 300f), (range.MinValue, range.MaxValue));
        // The configuration manager tag marks the entry as editable by admins only.
        Assert.True(tea.Description.Tags.OfType<Jotunn.Configs.ConfigurationManagerAttributes>().Single().IsAdminOnly);
        Assert.Contains(tea, Cfg.Synced);

        var freq = Cfg.All.Single(e => e.Definition.Section == "Formations" && e.Definition.Key == "SpawnFrequency");
        // The restart mark is appended before the synced mark. The tea entry has no restart mark,
        // so it applies live.
        Assert.EndsWith("(restart) [Synced from the server]", freq.Description.Description);
        Assert.Contains(freq, Cfg.NeedsRestart);
        Assert.DoesNotContain(tea, Cfg.NeedsRestart);

        // The balance pass marker is a local setting: it has no synced mark, it is not admin-only,
        // and it is not in Cfg.Synced.
        var pass = Cfg.All.Single(e => e.Definition.Key == "AppliedBalancePass");
        Assert.DoesNotContain("[Synced", pass.Description.Description);
        Assert.False(pass.Description.Tags.OfType<Jotunn.Configs.ConfigurationManagerAttributes>().Single().IsAdminOnly);
        Assert.DoesNotContain(pass, Cfg.Synced);

        var station = Cfg.All.Single(e => e.Definition.Section == "Meadows.HoneyedTea.Recipe" && e.Definition.Key == "Station");
        var list = Assert.IsType<AcceptableValueList<string>>(station.Description.AcceptableValues);
        // The Station setting only accepts these nine station prefab names.
        Assert.Equal(new[] { "piece_workbench", "forge", "piece_cauldron", "piece_stonecutter", "piece_artisanstation", "blackforge", "piece_magetable", "piece_MeadCauldron", "piece_preptable" }, list.AcceptableValues);
    }

    [Fact]
    public void ChangedSettingsApplyAtOnceOnChangeSyncAndReload()
    {
        Game.Fresh();
        var tea = Shared("MagicHoneyedTea");
        try
        {
            // The config command sets the entry, and the entry's applier writes the new value into
            // the item at once.
            Game.Run("config Meadows.HoneyedTea Eitr 45");
            Assert.Equal(45f, tea.m_foodEitr);
            tea.m_foodEitr = 1f;
            // Overwriting the field by hand and then syncing shows that a sync applies the config
            // values again.
            Game.Run("sync");
            Assert.Equal(45f, tea.m_foodEitr);
            tea.m_foodEitr = 1f;
            // A file reload also applies the values again.
            Config.Reload();
            Assert.Equal(45f, tea.m_foodEitr);
        }
        finally { Game.Run("config Meadows.HoneyedTea Eitr 30"); }
        Assert.Equal(30f, tea.m_foodEitr);
    }

    [Fact]
    public void RecipesFollowTheirSettings()
    {
        Game.Fresh();
        Recipe tea = RecipeOf("MagicHoneyedTea"), wand = RecipeOf("MagicDawnfeatherWand");
        // Matches a requirement by the end of its item name. Single throws if there is no match or
        // more than one.
        Piece.Requirement Req(Recipe r, string item) => r.m_resources.Single(q => q.m_resItem.name.EndsWith(item));
        // A station this game does not have: its prefab can't be found by name.
        var prep = ZNetScene.instance.m_prefabs.Single(g => g.name == "piece_preptable");
        try
        {
            Game.Run("config Meadows.HoneyedTea.Recipe Raspberry 7", "config Meadows.HoneyedTea.Recipe StationLevel 3",
                "config Meadows.HoneyedTea.Recipe Station piece_cauldron", "config Meadows.DawnfeatherWand.Recipe FlintPerLevel 5");
            // Raspberry was changed to 7. Dandelion keeps its default of 3.
            Assert.Equal(7, Req(tea, "Raspberry").m_amount);
            Assert.Equal(3, Req(tea, "Dandelion").m_amount);
            Assert.Equal(3, tea.m_minStationLevel);
            Assert.Equal("piece_cauldron", tea.m_craftingStation.name);
            // Renaming the prefab means a lookup by name no longer finds the station.
            prep.name = "ta_gone";
            Game.Run("config Meadows.HoneyedTea.Recipe Station piece_preptable");
            // When the station can't be found, the recipe keeps its previous station, the
            // cauldron.
            Assert.Equal("piece_cauldron", tea.m_craftingStation?.name);
            Assert.Equal(5, Req(wand, "Flint").m_amountPerLevel);
            // FlintPerLevel changes only the per-level amount. The base amount stays at 3.
            Assert.Equal(3, Req(wand, "Flint").m_amount);
        }
        finally
        {
            // The name is restored first, so resetting the station to piece_workbench runs with
            // the prefab back in place.
            prep.name = "piece_preptable";
            Game.Run("config Meadows.HoneyedTea.Recipe Raspberry 4", "config Meadows.HoneyedTea.Recipe StationLevel 1",
                "config Meadows.HoneyedTea.Recipe Station piece_workbench", "config Meadows.DawnfeatherWand.Recipe FlintPerLevel 1");
        }
        Assert.Equal(4, Req(tea, "Raspberry").m_amount);
        Assert.Equal("piece_workbench", tea.m_craftingStation.name);
    }

    [Fact]
    public void LogWritesOnceUnlessVerbose()
    {
        Game.Fresh();
        // A fresh key each run means the once-only set has not seen it in an earlier run.
        string key = "ta-warn-" + Guid.NewGuid().ToString("N");
        try
        {
            int m = Game.Mark();
            Log.Verbose("ta verbose line " + key);
            Log.WarnOnce(key, "ta warning " + key);
            Log.WarnOnce(key, "ta warning " + key);
            string off = Game.Printed(m);
            Assert.DoesNotContain("ta verbose line", off);
            // The warning was given twice but appears on one line only.
            Assert.Single(off.Split('\n'), l => l.Contains("[Warning: Eitrbound] ta warning " + key));

            MagicPlugin.VerboseLog.Value = true;
            m = Game.Mark();
            Log.Verbose("ta verbose line " + key);
            Log.WarnOnce(key, "ta warning " + key);
            string on = Game.Printed(m);
            // With verbose logging on, verbose lines print at Info, and WarnOnce prints a key it
            // has already shown.
            Assert.Contains("[Info   : Eitrbound] ta verbose line " + key, on);
            Assert.Contains("ta warning " + key, on);
        }
        finally { MagicPlugin.VerboseLog.Value = false; }
    }

    [Fact]
    public void Log_StopsRecordingNewWarningsAfter2000Keys()
    {
        Game.Fresh();
        // Seen is the set of warning texts and keys already logged.
        var seen = Get<System.Collections.Generic.HashSet<string>>(typeof(Log), "Seen");
        // Fills the set up to 2000 entries. Math.Max avoids a negative count when it is already
        // full. For example, 12 entries already seen means 1988 fillers are added.
        var added = Enumerable.Range(0, Math.Max(0, 2000 - seen.Count)).Select(i => "ta-fill-" + i).ToList();
        foreach (string k in added) seen.Add(k);
        try
        {
            int m = Game.Mark();
            Log.Warn("ta warning past the cap");
            // At the cap, plain Warn drops a message it has not seen before.
            Assert.DoesNotContain("ta warning past the cap", Game.Printed(m));
        }
        finally { foreach (string k in added) seen.Remove(k); }
        int m2 = Game.Mark();
        // The Guid makes this text unseen, so it must print once the set is back under the cap.
        Log.Warn("ta warning under the cap " + Guid.NewGuid());
        Assert.Contains("ta warning under the cap", Game.Printed(m2));
    }

    [Fact]
    public void EveryTokenOfTheModHasEnglishText()
    {
        Game.Fresh();
        var loc = Localization.instance;
        var items = ObjectDB.instance.m_items.Where(g => g.name.StartsWith("Magic")).Select(g => g.GetComponent<ItemDrop>().m_itemData.m_shared).ToList();
        // At least 59 Magic items are expected.
        Assert.True(items.Count >= 59);
        foreach (var s in items)
        {
            // A "$" left in the localized text means a token was not translated.
            Assert.DoesNotContain("$", loc.Localize(s.m_name));
            Assert.DoesNotContain("$", loc.Localize(s.m_description));
        }
        var effects = ObjectDB.instance.m_StatusEffects.Where(e => e != null && e.m_name != null && e.m_name.StartsWith("$se_")).ToList();
        Assert.NotEmpty(effects);
        foreach (var e in effects) Assert.DoesNotContain("$", loc.Localize(e.m_name));
        var pieces = ZNetScene.instance.m_prefabs.Select(g => g.GetComponent<Piece>()).Where(p => p != null && p.m_name.StartsWith("$piece_magic")).ToList();
        foreach (var p in pieces) Assert.DoesNotContain("$", loc.Localize(p.m_name));
        Assert.Equal("Not enough eitr", loc.Localize("$magic_not_enough_eitr"));
        Assert.Equal("Mistfed", loc.Localize(TelneNia.Biomes.Mistlands.Mistlands.Mistfed.m_name));
    }

    [Fact]
    public void EveryHarmonyPatchClassIsLive()
    {
        Game.Fresh();
        // The set of patch classes Harmony has actually applied for this plugin's GUID, taken
        // across all four patch kinds.
        var live = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == MagicPlugin.PluginGUID).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        string[] kinds = { "Prefix", "Postfix", "Transpiler", "Finalizer" };
        // A class counts as a declared patch class when it has a HarmonyPatch attribute and a
        // static method named Prefix, Postfix, Transpiler or Finalizer.
        var declared = typeof(MagicPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>(false).Any()
                        && t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Any(x => kinds.Contains(x.Name))).ToList();
        Assert.True(declared.Count > 20);
        // A failure lists the full name of each declared class that was never applied.
        Assert.Empty(declared.Where(t => !live.Contains(t)).Select(t => t.FullName));
        // The parameter types pick the EquipItem overload that takes an item and a bool.
        var equip = Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) }));
        Assert.Contains(equip.Prefixes, p => p.owner == MagicPlugin.PluginGUID && p.PatchMethod.DeclaringType.Name == "TagOnEquip");
    }

    [Fact]
    public void ItemKitClonesWithTokensAndLogsAMissingBase()
    {
        Game.Fresh();
        var crystal = Shared("MagicMireglass");
        Assert.Equal("$item_magicmireglass", crystal.m_name);
        Assert.Equal("$item_magicmireglass_desc", crystal.m_description);
        // The crystal has no enabled recipe, while the tea has one.
        Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == "MagicMireglass" && r.m_enabled);
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == "MagicHoneyedTea" && r.m_enabled);
        var fed = TelneNia.Biomes.Mistlands.Mistlands.Mistfed;
        Assert.Equal(("SE_MagicMistfed", "$se_magicmistfed", "$se_magicmistfed_tooltip"), (fed.name, fed.m_name, fed.m_tooltip));
        // The status effect can be looked up by the stable hash of its name.
        Assert.Same(fed, ObjectDB.instance.GetStatusEffect("SE_MagicMistfed".GetStableHashCode()));

        int added = TelneNia.Items.ItemKit.Added, m = Game.Mark();
        // With an unknown base, Clone logs the problem and returns null. Adding null adds nothing,
        // so the count stays the same.
        var ghost = TelneNia.Items.ItemKit.Clone("TAGhostItem", "TANoSuchBase", null, 0, null);
        TelneNia.Items.ItemKit.Add(ghost);
        Assert.Null(ghost);
        Assert.Equal(added, TelneNia.Items.ItemKit.Added);
        Assert.Contains("base item 'TANoSuchBase' for TAGhostItem not found", Game.Printed(m));
    }

    [Fact]
    public void ConfigDocWritesTheReferenceTable()
    {
        Game.Fresh();
        // The reference file sits next to the config file, with its extension replaced by
        // .reference.md.
        string path = Path.ChangeExtension(Config.ConfigFilePath, ".reference.md");
        try
        {
            int m = Game.Mark();
            Game.Run("magic_configdoc");
            Assert.Contains("magic_configdoc: written to " + path, Game.Printed(m));
            string doc = File.ReadAllText(path);
            Assert.StartsWith("# Eitrbound config (" + Cfg.All.Count + " entries from this mod's tables)", doc);
            // Each section gets its own heading and a table with these six columns.
            Assert.Contains("\n### Meadows.HoneyedTea\n\n| Key | Default | Range | Synced | Restart | What it does |\n|---|---|---|---|---|---|\n", doc);
            Assert.Contains("| `Eitr` | 30 | From 0 to 300 | yes | live | Eitr from the tea. |", doc);
            Assert.Contains("| `SpawnFrequency` | 0.5 | From 0 to 5 | yes | yes | How often", doc);
            Assert.Contains("| `AppliedBalancePass` | 0 | From 0 to 100 | no | live |", doc);
            Assert.Contains("| `Station` | piece_workbench | piece_workbench, forge, piece_cauldron,", doc);
            // The marks appended to descriptions are removed in the table. Client settings such as
            // VerboseLog and SpellPanelX do not appear.
            Assert.DoesNotContain("[Synced from the server]", doc);
            Assert.DoesNotContain("(restart)", doc);
            Assert.DoesNotContain("VerboseLog", doc);
            Assert.DoesNotContain("SpellPanelX", doc);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void TestCommandsAreAbsentWhileTheSettingIsOff()
    {
        Game.Fresh();
        // With the setting off, the test commands are never registered, so the console prints
        // "Unknown command" for each of them.
        Assert.False(MagicPlugin.EnableTestCommands.Value);
        int m = Game.Mark();
        string[] names = { "magic_fxtest", "magic_netcheck", "magic_bodycheck", "magic_cloth", "magic_armordiag" };
        foreach (string n in names) Game.Run(n);
        string o = Game.Printed(m);
        foreach (string n in names) Assert.Contains("Unknown command: " + n, o);
    }

    [Fact]
    public void FxTestBuildsTheFilteredRowForEightSeconds()
    {
        Game.Fresh();
        int m = Game.Mark();
        // The Swamp filter builds only the swamp row.
        new TelneNia.Fx.FxTestCommand().Run(new[] { "Swamp" });
        string o = Game.Printed(m);
        Assert.Contains("magic_fxtest: effects spawned in front of you (one row per biome), details in the BepInEx log", o);
        Assert.Contains(" [swamp]\n", o);
        Assert.DoesNotContain("[meadows]", o);
        Assert.Contains("  gravetide_wave", o);
        var lines = o.Split('\n');
        // Each effect ends up either "not in bundle" or built, with " -> " in its line. The first
        // word of the line is the effect's name.
        var missing = lines.Where(l => l.EndsWith(": not in bundle")).Select(l => l.Trim().Split(':')[0]).ToHashSet();
        var built = lines.Where(l => l.Contains(" -> ")).Select(l => l.Trim().Split(' ')[0]).ToHashSet();
        // The swamp row has 22 effects in all.
        Assert.Equal(22, missing.Count + built.Count);
        Game.S.Frames(1);
        // One frame later, one fxtest_ object exists for each built effect.
        Assert.Equal(built.Count, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("fxtest_")));
        // The effects are removed after eight seconds. The wait is skipped when nothing was built.
        if (built.Count > 0) Game.Wait(8.1f);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("fxtest_"));
    }

    [Fact]
    public void NetCheckCountsNetworkedSpellObjects()
    {
        Game.Fresh();
        // Removes existing Magic network objects so the first report starts from zero.
        foreach (var z in UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(z => z.name.StartsWith("Magic")))
            ZNetScene.instance.Destroy(z.gameObject);
        // Waits one frame so the destroyed objects are gone before the report.
        Game.S.Frames(1);
        int m = Game.Mark();
        new TelneNia.Fx.NetCheckCommand().Run(new string[0]);
        string o = Game.Printed(m);
        Assert.Contains("no networked spell objects alive", o);
        Assert.Contains("spirit wolves: 0,", o);
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MagicDawnquartzFormation"), new Vector3(200f, 0f, 200f), Quaternion.identity);
        try
        {
            m = Game.Mark();
            new TelneNia.Fx.NetCheckCommand().Run(new string[0]);
            // The new formation shows up as one world record that is also loaded.
            Assert.Contains("MagicDawnquartzFormation: 1 world record(s), 1 loaded", Game.Printed(m));
        }
        finally { ZNetScene.instance.Destroy(go); }
    }

    [Fact]
    public void BodyCheckReportsTheWornChestAndWhetherItIsOurs()
    {
        Game.Fresh();
        Game.Equip("MagicHerdwardTunic");
        Game.S.Frames(1);
        int hash = "MagicHerdwardTunic".GetStableHashCode(), m = Game.Mark();
        new TelneNia.Fx.BodyHide.CheckCommand().Run(new string[0]);
        // Before registration the tunic is not counted as ours. A legs hash of 0 means nothing is
        // worn on the legs.
        Assert.Contains($"magic_bodycheck\n  chest item hash {hash} ours False, legs hash 0 ours False", Game.Printed(m));
        var bh = typeof(TelneNia.Fx.BodyHide);
        var chests = Get<System.Collections.Generic.HashSet<int>>(bh, "ChestItems");
        var names = Get<System.Collections.Generic.List<string>>(bh, "ChestNames");
        // Records whether the tunic was already registered, so the finally block removes only what
        // this test added.
        bool had = chests.Contains(hash);
        TelneNia.Fx.BodyHide.RegisterChest("MagicHerdwardTunic");
        try
        {
            m = Game.Mark();
            new TelneNia.Fx.BodyHide.CheckCommand().Run(new string[0]);
            string o = Game.Printed(m);
            Assert.Contains($"chest item hash {hash} ours True", o);
            Assert.Contains("registered chests: MagicHerdwardTunic", o);
            Assert.Contains("body renderer mesh: 'body'", o);
            Assert.DoesNotContain("error:", o);
        }
        finally { if (!had) { chests.Remove(hash); names.Remove("MagicHerdwardTunic"); } }
    }

    [Fact]
    public void ClothSetsAndResetsTuningOverrides()
    {
        Game.Fresh();
        var tuning = typeof(TelneNia.Fx.ArmorCloth).GetNestedType("Tuning", BindingFlags.NonPublic | BindingFlags.Public);
        var defaults = Get<System.Collections.Generic.Dictionary<string, float>>(tuning, "Defaults");
        var over = Get<System.Collections.Generic.Dictionary<string, float>>(tuning, "Over");
        // There are 27 tunable cloth parameters. Over holds the values set by hand.
        Assert.Equal(27, defaults.Count);
        string key = defaults.Keys.First();
        var cmd = new TelneNia.Fx.ClothCommand();
        try
        {
            int m = Game.Mark();
            // "0,5" is read as 0.5, so a comma is accepted as the decimal separator.
            cmd.Run(new[] { "set", key, "0,5" });
            cmd.Run(new[] { "info" });
            cmd.Run(new[] { "set", "nope", "1" });
            cmd.Run(new[] { "watch", "600" });
            string o = Game.Printed(m);
            Assert.Equal(0.5f, over[key]);
            Assert.Contains("[cloth] " + key + " = 0.5 (default ", o);
            // The info listing marks an overridden value with an asterisk.
            Assert.Contains(key + " 0.5*", o);
            Assert.Contains("[cloth] unknown param 'nope'", o);
            // watch reports that no cloth piece is worn, since the player has none on.
            Assert.Contains("[cloth] no cloth piece on you", o);
            cmd.Run(new[] { "reset" });
            // reset clears every override.
            Assert.Empty(over);
        }
        finally { cmd.Run(new[] { "reset" }); cmd.Run(new[] { "config" }); }
    }

    [Fact]
    public void ArmorDiagTogglesShadowsAndTintOnWornArmor()
    {
        var p = Game.Fresh();
        var cmd = new TelneNia.Fx.ArmorDiagCommand();
        int m = Game.Mark();
        cmd.Run(new[] { "shadows", "off" });
        // The player wears no armor yet, so the command finds nothing.
        Assert.Contains("[armordiag] no Elridor armor renderer on you", Game.Printed(m));
        // The stand-in has no bundled armour models: a worn copy is put on the player as the mod's model swap would.
        var go = new GameObject("MagicTATunic");
        go.transform.SetParent(p.transform, false);
        var r = go.AddComponent<SkinnedMeshRenderer>();
        var mat = new Material(Shader.Find("Standard")) { name = "MagicTATunic_mat" };
        mat.SetColor("_Color", Color.red);
        r.sharedMaterials = new[] { mat };
        try
        {
            m = Game.Mark();
            cmd.Run(new[] { "shadows", "off" });
            Assert.Contains("[armordiag] shadows OFF on 1 armor renderers", Game.Printed(m));
            Assert.False(r.receiveShadows);
            // Turning shadows off stops the renderer from both receiving and casting shadows.
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, r.shadowCastingMode);
            cmd.Run(new[] { "flat", "on" });
            // flat on sets a gray of 0.85.
            Assert.Equal(new Color(0.85f, 0.85f, 0.85f), mat.GetColor("_Color"));
            cmd.Run(new[] { "flat", "off" });
            // flat off brings back the original red, so the first color was kept.
            Assert.Equal(Color.red, mat.GetColor("_Color"));
            m = Game.Mark();
            // The comma value is read as 0.25.
            cmd.Run(new[] { "set", "_Glossiness", "0,25" });
            cmd.Run(new[] { "dump" });
            string o = Game.Printed(m);
            Assert.Equal(0.25f, mat.GetFloat("_Glossiness"));
            Assert.Contains("[armordiag] MagicTATunic_mat: _Glossiness", o);
            Assert.Contains("[armordiag] 1 armor renderers of ours on you", o);
            cmd.Run(new[] { "shadows", "on" });
            Assert.True(r.receiveShadows);
        }
        finally { UnityEngine.Object.DestroyImmediate(go); }
    }

    [Fact]
    public void Cfg_RangesClampAndAFailingApplierDoesNotStopTheOthers()
    {
        Game.Fresh();
        var tea = Shared("MagicHoneyedTea");
        var appliers = Get<System.Collections.Generic.List<Action>>(typeof(Cfg), "Appliers");
        Action bad = () => throw new InvalidOperationException("ta applier " + Guid.NewGuid());
        int m = Game.Mark();
        try
        {
            // Values outside their range are clamped: Eitr 1000 becomes 300, and StationLevel 42
            // becomes 10.
            Game.Run("config Meadows.HoneyedTea Eitr 1000", "config Meadows.HoneyedTea.Recipe StationLevel 42");
            Assert.Equal(300f, TelneNia.Biomes.Meadows.MeadowsConfig.TeaEitr.Value);
            Assert.Equal(10, RecipeOf("MagicHoneyedTea").m_minStationLevel);
            // Live adds the applier to the list. Moving it to the front makes it run first during
            // ApplyAll.
            Cfg.Live(bad);
            appliers.Remove(bad);
            appliers.Insert(0, bad);
            // After the failing applier, the others still run, so the tea field is written back to
            // 300.
            tea.m_foodEitr = 1f;
            Cfg.ApplyAll();
            Assert.Equal(300f, tea.m_foodEitr);
            // The failure is logged, and the Guid keeps its text unique.
            Assert.Contains("applying config failed: ta applier", Game.Printed(m));
        }
        finally
        {
            // Removes the failing applier before resetting, so the reset config commands don't
            // trigger it again.
            appliers.Remove(bad);
            Game.Run("config Meadows.HoneyedTea Eitr 30", "config Meadows.HoneyedTea.Recipe StationLevel 1");
        }
    }
}
