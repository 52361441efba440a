/*
 * Starts the mod under BepInEx. Awake sets Instance, takes over an earlier settings file if
 * needed, binds the client-side settings, registers the texts and all Harmony patches, adds the
 * optional developer commands and then waits for Jotunn's vanilla prefabs. That callback runs the
 * registration steps in a fixed order with automatic saving paused, logs a summary and saves the
 * config once. Update and OnGUI forward each frame to the input, spell and biome systems.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TelneNia;

/// <summary>
/// Jotunn requires every peer to have the mod, with a version that matches up to the minor number.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
internal class MagicPlugin : BaseUnityPlugin
{
    public const string PluginGUID = "PeltaLix.Eitrbound";
    public const string PluginName = "Eitrbound";
    public const string PluginVersion = "0.8.8";

    /// <summary>
    /// Set first in Awake because Cfg reads the config file through it.
    /// </summary>
    internal static MagicPlugin Instance;

    /// <summary>
    /// These settings are bound with Config.Bind directly and not through Cfg. They are therefore
    /// absent from Cfg.All, from the synced count and from the generated settings table.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> GrimoireCastKey;
    internal static ConfigEntry<float> GrimoireWheelHold;
    internal static ConfigEntry<bool> GrimoirePanel;
    internal static ConfigEntry<float> GrimoirePanelX;
    internal static ConfigEntry<float> GrimoirePanelY;
    internal static ConfigEntry<KeyboardShortcut> SecondaryCastKey;
    internal static ConfigEntry<ControlScheme> Scheme;
    internal static ConfigEntry<KeyboardShortcut> CycleKey;
    internal static ConfigEntry<KeyboardShortcut> CycleBackKey;
    internal static ConfigEntry<bool> CrystalsGlow;
    internal static ConfigEntry<bool> CustomWandAnimations;
    internal static ConfigEntry<bool> VerboseLog;
    internal static ConfigEntry<bool> EnableTestCommands;

    /// <summary>Earlier plugin ids whose settings file is copied over on first start.</summary>
    private static readonly string[] LegacyGUIDs = { "PeltaLix.MagicalAdditions", "PeltaLix.MagicalEditions" };

    /// <summary>
    /// The explicit numbers keep each member's value fixed even if the members are reordered.
    /// </summary>
    internal enum ControlScheme
    {
        Cycle = 0,
        Direct = 1,
    }

    private void Awake()
    {
        Instance = this;
        // Runs before any Bind, so values copied from an earlier file are loaded first and the
        // Binds below pick them up instead of writing defaults.
        MigrateLegacyConfig();

        VerboseLog = Config.Bind("Debug", "VerboseLog", false,
            "Writes the detail log: per item, prefab and model set-up, material swaps, asset bundles, armor cloth and body hiding, and per-cast notes (Hart's Bound landings, Wisp Seeker splits). Off: a short start-up summary, warnings and errors only, and a warning that can repeat is written once per session. Takes effect live.");
        EnableTestCommands = Config.Bind("Debug", "EnableTestCommands", false,
            "Registers the developer console commands magic_fxtest, magic_netcheck, magic_bodycheck, magic_cloth and magic_armordiag (bug-report and art-testing tools; magic_fxtest also needs devcommands). magic_configdoc is always there. Requires restart.");

        GrimoireCastKey = Config.Bind("Grimoire", "CastInscribedSpell", new KeyboardShortcut(KeyCode.G),
            "Tap: casts the selected spell from your equipped Grimoire (a wand or staff from this mod in hand). Hold: opens the spell wheel to choose which inscribed spell is selected.");
        GrimoireWheelHold = Config.Bind("Grimoire", "WheelHoldSeconds", 0.25f, new ConfigDescription(
            "How long the Grimoire key is held before the spell wheel opens. 0 turns the wheel off (the key only casts).",
            new AcceptableValueRange<float>(0f, 1f)));
        GrimoirePanel = Config.Bind("Grimoire", "ShowSpellPanel", true,
            "Shows a small panel with the selected Grimoire spell, its eitr cost and its cooldown while a Grimoire is worn.");
        GrimoirePanelX = Config.Bind("Grimoire", "SpellPanelX", 0.012f, new ConfigDescription(
            "Spell panel position from the left edge, as a fraction of the screen width.",
            new AcceptableValueRange<float>(0f, 1f)));
        GrimoirePanelY = Config.Bind("Grimoire", "SpellPanelY", 0.125f, new ConfigDescription(
            "Spell panel position from the top edge, as a fraction of the screen height.",
            new AcceptableValueRange<float>(0f, 1f)));

        Scheme = Config.Bind("Controls", "Scheme", ControlScheme.Cycle,
            "Cycle: left click casts the active spell; the CycleSpell key (G) switches the active spell between your weapon's primary, its secondary and every spell inscribed in your Grimoire. Direct: left click is always the primary, the SecondaryCast key casts the staff's secondary, and the Grimoire key casts from the book (hold it for the spell wheel).");
        CycleKey = Config.Bind("Controls", "CycleSpell", new KeyboardShortcut(KeyCode.G),
            "Cycle scheme: switches the active spell to the next one.");
        CycleBackKey = Config.Bind("Controls", "CycleSpellBack", new KeyboardShortcut(KeyCode.None),
            "Cycle scheme: switches the active spell to the previous one (off by default).");
        SecondaryCastKey = Config.Bind("Controls", "SecondaryCast", new KeyboardShortcut(KeyCode.Mouse3),
            "Casts the secondary spell of a staff from this mod (hold to keep casting). Default is the back side button of the mouse. The game's own secondary attack (middle mouse) still works too. Set to None to turn this off.");

        CrystalsGlow = Config.Bind("Crystals", "GlowAtNight", true,
            "Crystal formations in the world give off a soft light so they are easy to find at night.");
        CustomWandAnimations = Config.Bind("Animations", "CustomWandAnimations", false,
            "Experimental: wands play their own cast animation instead of the vanilla staff cast. Staffs always use vanilla animations.");

        Translations.Register();
        // Patches every Harmony-annotated class in this assembly in one call.
        new Harmony(PluginGUID).PatchAll(typeof(MagicPlugin).Assembly);

        // Read only here at start-up, which is why this setting needs a restart.
        if (EnableTestCommands.Value)
        {
            Fx.FxTestCommand.Register();
            Fx.NetCheckCommand.Register();
            Fx.BodyHide.CheckCommand.Register();
            Fx.ClothCommand.Register();
            Fx.ArmorDiagCommand.Register();
        }

        // Registration waits for this event so that the game's prefabs, such as crafting stations,
        // can be looked up.
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
    }

    private void OnVanillaPrefabsAvailable()
    {
        // Unsubscribes first so the registration runs only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
        // Turned off so the many Binds during registration do not each rewrite the file. The
        // single Save below writes everything, and saving on set is then restored.
        Config.SaveOnConfigSet = false;

        // The steps run in this order. Each is wrapped by Step, so a step that throws is logged
        // and the remaining steps still run.
        Step("asset bundles", Fx.Bundles.Load);
        Step("spell effects", Fx.SpellFx.Register);
        Step("cast steps", Spells.CastSteps.Bind);
        Step("balance settings", Spells.Balance.Bind);
        Step("Meadows", Biomes.Meadows.Meadows.Register);
        Step("Black Forest", Biomes.BlackForest.BlackForest.Register);
        Step("Swamp", Biomes.Swamp.Swamp.Register);
        Step("Mountain", Biomes.Mountain.Mountain.Register);
        Step("Plains", Biomes.Plains.Plains.Register);
        Step("Mistlands", Biomes.Mistlands.Mistlands.Register);
        Step("wand size", Fx.WandSize.Apply);
        Step("crystal formations", World.CrystalFormations.Register);
        Step("Grimoire", Grimoire.GrimoireBook.Register);
        Step("balance", Spells.Balance.Register);

        // The config counts come from Cfg and leave out the settings bound directly in Awake.
        Log.Info(string.Format("{0} {1}: {2} items, {3} spells, {4} config entries ({5} synced from the server); {6}",
            PluginName, PluginVersion, Items.ItemKit.Added, Spells.SpellBook.Count,
            Cfg.All.Count, Cfg.Synced.Count, Spells.Balance.ProfileText));

        Config.Save();
        Config.SaveOnConfigSet = true;
    }

    /// <summary>On first start under the current id, take over the settings file of an earlier id.</summary>
    private void MigrateLegacyConfig()
    {
        try
        {
            string target = Config.ConfigFilePath;
            // An existing file under the current id is never replaced, so migration happens at
            // most once.
            if (File.Exists(target)) return;
            // The first earlier file found, in array order, is the one copied.
            foreach (string legacy in LegacyGUIDs)
            {
                string source = Path.Combine(Paths.ConfigPath, legacy + ".cfg");
                if (!File.Exists(source)) continue;
                File.Copy(source, target);
                // Reload loads the copied values into the already open config before anything is
                // bound.
                Config.Reload();
                Log.Info("copied settings from " + legacy + ".cfg to " + Path.GetFileName(target));
                return;
            }
        }
        catch (Exception e)
        {
            // A failed migration leaves the defaults in place, and start-up continues.
            Log.Warn("config migration failed: " + e.Message);
        }
    }

    private static void Step(string what, Action a)
    {
        // The whole exception text, stack trace included, is logged as an error, so an identical
        // failure is written once per session.
        try { a(); }
        catch (Exception e) { Log.Error(string.Format("registering {0} failed: {1}", what, e)); }
    }

    /// <summary>
    /// Runs every frame: the input handlers first, then the spell and biome updates, in this fixed
    /// order.
    /// </summary>
    private void Update()
    {
        Controls.SecondaryCast.Update();
        Controls.CycleCast.Update();
        Grimoire.GrimoireBook.UpdateInput();
        Grimoire.SpellKills.Update();
        Spells.CastSteps.Update();
        Biomes.Mistlands.MistwalkCharge.Update();
        Biomes.Mountain.Packbound.Update();
        Biomes.Plains.Pierced.Update();
        Biomes.Plains.Brands.Update();
    }

    private void OnGUI()
    {
        Grimoire.GrimoireHud.OnGUI();
    }
}
