/*
 * Decides whether the POV balance adjustments apply, and supplies the multipliers that spells and
 * foods use: spell power from skill and quality, a damage scale per biome, and eitr compensation
 * for food. Bind must run before Register, because Register reads the bound entries through
 * UsePov, DamageFactor and MigrateDefaults. POV settings go through PovValue, which caches each
 * key for five seconds. It reads POV's live ConfigFile first, then a 30-second cache of its .cfg
 * file, then a fallback. Two Harmony patches tag matching armour when ObjectDB wakes and before an
 * item is equipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneNia.Spells
{
    /// <summary>
    /// Balance controls, including the adjustments for Path of Valheiman owners.
    ///
    ///  - Balance.Profile decides whether the POV adjustments are used: AUTO uses
    ///    them exactly while POV is installed, POV turns them on explicitly,
    ///    VANILLA switches them off.
    ///  - When they are on, this mod's foods get back the eitr POV's global food
    ///    multiplier takes away, and a spell's damage is scaled by the square root
    ///    of POV's health multiplier for that spell's own biome.
    ///  - POV's settings are read live from its ConfigFile, with its .cfg file on
    ///    disk as the fallback.
    /// </summary>
    internal static class Balance
    {
        /// <summary>
        /// Null until Bind runs; UsePov treats a null entry as false, so nothing is adjusted before
        /// binding.
        /// </summary>
        public static ConfigEntry<BalanceProfile> Profile;

        public static ConfigEntry<bool> PovFoodEitr;
        public static ConfigEntry<bool> PovSpellDamage;
        /// <summary>
        /// DamageFactor reads this without a null check; the PovSpellDamage null check guards it,
        /// since Bind binds both entries together.
        /// </summary>
        public static ConfigEntry<float> PovDamageStrength;

        public static ConfigEntry<bool> PovRuneShield;

        public static ConfigEntry<float> PowerAtSkill0;
        public static ConfigEntry<float> PowerAtSkill100;
        public static ConfigEntry<float> QualityBonus;

        /// <summary>
        /// Holds this placeholder until Register builds the summary.
        /// </summary>
        public static string ProfileText = "balance profile not set";

        // The balance pass whose new defaults have already been moved into the
        // file.  ConfigFile.Bind only writes a setting that is not on disk, so
        // without this a changed default would only reach a player whose config
        // did not have the setting yet.
        private static ConfigEntry<int> AppliedPass;
        /// <summary>
        /// MigrateDefaults runs only while AppliedPass is below this value, so raising it lets a
        /// new list of old defaults run once more.
        /// </summary>
        private const int Pass = 1;

        /// <summary>
        /// Null means the plugin list has not been searched yet. Once set, the result never
        /// changes, so a plugin registered after the first query is not seen.
        /// </summary>
        private static bool? _povLoaded;
        private static PluginInfo _pov;

        public static void Bind()
        {
            Profile = Cfg.E("Balance", "Profile", BalanceProfile.Auto,
                "Auto: POV numbers when Path of Valheiman is installed, vanilla numbers otherwise. " +
                "Vanilla: every number as written in this file. POV: the same numbers plus the POV adjustments below, " +
                "read live from Path of Valheiman's own settings.");

            PovFoodEitr = Cfg.B("Balance", "PovRestoreFoodEitr", true,
                "POV profile: this mod's foods give back the eitr that POV's Global food multiplier takes away " +
                "(their health and stamina keep POV's cut).");
            PovSpellDamage = Cfg.B("Balance", "PovScaleSpellDamage", true,
                "POV profile: spell damage is multiplied by the square root of POV's health multiplier for the " +
                "spell's biome (Mountain about x1.43, Plains x1.81, Mistlands x2.29).");
            PovDamageStrength = Cfg.F("Balance", "PovDamageScaleStrength", 1.0f,
                "How much of that POV damage scale is used: 1 = all of it, 0.5 = half the extra, 0 = none.", 0f, 2f);

            PovRuneShield = Cfg.B("Balance", "PovRuneShieldArmor", true,
                "POV profile: this mod's hoods, robes and leggings are tagged as Rune Shield gear, like the game's own mage armour.");

            PowerAtSkill0 = Cfg.F("Spells", "PowerAtSkill0", 0.55f, "Spell damage multiplier at skill level 0.", 0.05f, 5f);
            PowerAtSkill100 = Cfg.F("Spells", "PowerAtSkill100", 1.25f, "Spell damage multiplier at skill level 100.", 0.05f, 5f);
            QualityBonus = Cfg.F("Spells", "QualityBonusPerLevel", 0.12f,
                "Extra spell damage per weapon upgrade level (0.12 = +12%; was 0.2 before 0.8.68).", 0f, 2f);

            // Starts at 0, so a new file, or one written before this setting existed, runs
            // MigrateDefaults once.
            AppliedPass = Cfg.I("Balance", "AppliedBalancePass", 0,
                "Internal: the balance pass whose new defaults were already moved into this file. Leave it alone.", 0, 100, false, false);
        }

        public static void Register()
        {
            // Each DamageFactor call here passes a bare biome prefix such as "plains_", which
            // BiomeOf maps to a biome. When UsePov is false every factor prints as 1, because
            // DamageFactor returns early.
            ProfileText = "balance profile " + Profile.Value + " -> " + (UsePov ? "POV" : "Vanilla") +
                (PovLoaded
                    ? " (Path of Valheiman found: food x" + PovFoodMultiplier().ToString("0.##") +
                      ", damage x" + DamageFactor("mountain_").ToString("0.##") + " Mountain, x" +
                      DamageFactor("plains_").ToString("0.##") + " Plains, x" + DamageFactor("mistlands_").ToString("0.##") + " Mistlands)"
                    : " (Path of Valheiman not found)");

            // MigrateDefaults reads AppliedPass, so it needs Bind to have run first; HookPov only
            // subscribes if POV's ConfigFile can be reached.
            MigrateDefaults();
            HookPov();
        }

        public static bool PovLoaded
        {
            get
            {
                // The search over Chainloader.PluginInfos runs once; every later call returns the
                // cached answer.
                if (_povLoaded.HasValue) return _povLoaded.Value;
                foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
                {
                    // Both the plugin key and the metadata name (with spaces removed) are compared
                    // in lower case, and the first plugin that matches wins.
                    string id = (pair.Key ?? "").ToLowerInvariant();
                    string nm = (pair.Value?.Metadata?.Name ?? "").Replace(" ", "").ToLowerInvariant();
                    if (id.Contains("pathofvalheiman") || nm.Contains("pathofvalheiman")) { _pov = pair.Value; break; }
                }
                _povLoaded = _pov != null;
                return _povLoaded.Value;
            }
        }

        public static bool UsePov
        {
            // The POV profile applies the adjustments even when the plugin is absent. PovConfig
            // then returns null, so values come from a matching .cfg file if one exists, and
            // otherwise from the fallbacks of 1.
            get { return Profile != null && (Profile.Value == BalanceProfile.POV || (Profile.Value == BalanceProfile.Auto && PovLoaded)); }
        }

        /// <summary>Spell power from both skill and quality.</summary>
        public static float Power(Character caster, Skills.SkillType skill, ItemDrop.ItemData item)
        {
            // These fallbacks match the bound defaults, so Power also works before Bind.
            float lo = PowerAtSkill0 != null ? PowerAtSkill0.Value : 0.55f;
            float hi = PowerAtSkill100 != null ? PowerAtSkill100.Value : 1.25f;
            // Unity's Lerp clamps its third argument to 0..1. For example, a skill factor of 0.5
            // with the defaults gives 0.55 + 0.5 × 0.70 = 0.90. With no caster the skill part is
            // exactly 1.
            float skillFactor = caster != null ? Mathf.Lerp(lo, hi, caster.GetSkillFactor(skill)) : 1f;

            // A quality below 1 counts as 1, so a missing or zero quality adds no bonus.
            int q = item != null ? Mathf.Max(1, item.m_quality) : 1;
            float perLevel = QualityBonus != null ? QualityBonus.Value : 0.12f;
            // Example: quality 3 at 0.12 per level gives 1 + 0.24 = 1.24, and with a skill factor
            // of 0.90 the result is 1.116.
            return skillFactor * (1f + perLevel * (q - 1));
        }

        // ------------------------------------------------------------------ *
        //  Spell damage in a POV world
        // ------------------------------------------------------------------ *

        /// <summary>
        /// POV multiplies the health of enemies per biome.  A spell's damage is
        /// scaled by the square root of that multiplier for the spell's own biome
        /// (taken from the spell id's prefix), weighted by PovDamageStrength.
        /// Spells outside a known biome, or with no extra health, stay at x1.
        /// </summary>
        public static float DamageFactor(string spellId)
        {
            // Each switch, and an empty id, returns the neutral factor 1 before any POV value is
            // read.
            if (!UsePov || PovSpellDamage == null || !PovSpellDamage.Value || string.IsNullOrEmpty(spellId)) return 1f;
            string biome = BiomeOf(spellId);
            if (biome == null) return 1f;
            float health = PovBiomeHealth(biome);
            if (health <= 1f) return 1f;
            // Example: a health multiplier of 4 has square root 2. Strength 1 gives ×2, strength
            // 0.5 gives ×1.5, and strength 0 gives ×1.
            return 1f + (Mathf.Sqrt(health) - 1f) * PovDamageStrength.Value;
        }

        private static string BiomeOf(string spellId)
        {
            // The prefixes are case-sensitive. The returned name becomes part of the key "<biome>
            // health multiplier" in PovBiomeHealth.
            if (spellId.StartsWith("meadows_")) return "Meadows";
            if (spellId.StartsWith("blackforest_")) return "BlackForest";
            if (spellId.StartsWith("swamp_")) return "Swamp";
            if (spellId.StartsWith("mountain_")) return "Mountain";
            if (spellId.StartsWith("plains_")) return "Plains";
            if (spellId.StartsWith("mistlands_")) return "Mistlands";
            return null;
        }

        /// <summary>Eitr a consumable must give so that the configured amount remains after POV's global food-strength multiplier.</summary>
        public static float FoodEitr(float configured)
        {
            if (!UsePov || PovFoodEitr == null || !PovFoodEitr.Value) return configured;
            float mult = PovFoodMultiplier();
            // A multiplier of 1 or more leaves the amount alone, and one at or below 0.05 does
            // too, which keeps the division from growing without bound. Example: configured 20
            // with a multiplier of 0.5 gives 40.
            if (mult <= 0.05f || mult >= 1f) return configured;
            return configured / mult;
        }

        private static ConfigFile PovConfig()
        {
            if (!PovLoaded) return null;
            // Reaching the plugin's instance or its Config can throw, so any failure counts as "no
            // live config".
            try { return _pov.Instance?.Config; } catch { return null; }
        }

        /// <summary>
        /// Maps a POV key to a pair of expiry time (in realtimeSinceStartup) and value.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, float>> ValueCache = new Dictionary<string, KeyValuePair<float, float>>();

        private static float PovValue(string key, float fallback)
        {
            KeyValuePair<float, float> hit;
            // A hit is used only until it expires; a stale entry is read again and overwritten. A
            // fallback result is cached too, so a second call with a different fallback within
            // five seconds gets the first one. Every caller here passes 1.
            if (ValueCache.TryGetValue(key, out hit) && Time.realtimeSinceStartup < hit.Key) return hit.Value;
            float value = ReadPovValue(key, fallback);
            ValueCache[key] = new KeyValuePair<float, float>(Time.realtimeSinceStartup + 5f, value);
            return value;
        }

        /// <summary>
        /// Live reading, with the config file as the fallback.  The setting is
        /// found by walking Path of Valheiman's own ConfigFile by key name.
        /// </summary>
        private static float ReadPovValue(string key, float fallback)
        {
            ConfigFile cfg = PovConfig();
            if (cfg != null)
            {
                try
                {
                    // Keys are matched without regard to case or section, so when a key appears in
                    // two sections the first one in iteration order wins.
                    foreach (ConfigDefinition def in cfg.Keys)
                    {
                        if (!string.Equals(def.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                        ConfigEntryBase entry;
                        if (!TryGet(cfg, def, out entry)) continue;
                        object o = entry.BoxedValue;
                        // Bools become 1 or 0, so callers can test switches with a 0.5 threshold.
                        if (o is bool) return (bool)o ? 1f : 0f;
                        // A value that cannot be converted throws; the empty catch swallows it and
                        // the search continues with the file.
                        return Convert.ToSingle(o, CultureInfo.InvariantCulture);
                    }
                }
                catch { }
            }

            try
            {
                // The file is read again at most every 30 seconds; the first call always reads it,
                // because _fileRead starts at DateTime.MinValue.
                if ((DateTime.Now - _fileRead).TotalSeconds > 30) ReadPovFile();
                string sval;
                // FileCache stores lower-case keys, so the lookup lower-cases the key as well.
                if (FileCache.TryGetValue(key.ToLowerInvariant(), out sval))
                {
                    bool b;
                    if (bool.TryParse(sval, out b)) return b ? 1f : 0f;
                    float f;
                    if (float.TryParse(sval, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
                }
            }
            catch { }
            return fallback;
        }

        private static bool TryGet(ConfigFile cfg, ConfigDefinition def, out ConfigEntryBase e)
        {
            e = null;
            // The indexer's exceptions are caught and reported as false, so the walk in
            // ReadPovValue moves on.
            try { e = cfg[def]; return e != null; }
            catch { return false; }
        }

        private static DateTime _fileRead = DateTime.MinValue;
        private static readonly Dictionary<string, string> FileCache = new Dictionary<string, string>();

        private static void ReadPovFile()
        {
            // The timestamp is set before reading, so a missing file or a failed read is not
            // retried for 30 seconds. The cache is cleared first, so keys from a file that has
            // since gone are not reported.
            _fileRead = DateTime.Now;
            FileCache.Clear();

            string path = null;
            foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
            {
                string name = Path.GetFileName(file).ToLowerInvariant();
                // Takes the first .cfg file in BepInEx's config folder whose name contains the
                // text; no order is imposed on the files.
                if (!name.Contains("pathofvalheiman")) continue;
                path = file; break;
            }
            if (path == null) return;

            foreach (string raw in File.ReadAllLines(path))
            {
                // Comment and section lines are skipped and sections are ignored otherwise, so
                // when a key repeats, its first occurrence is kept.
                if (raw.StartsWith("#") || raw.StartsWith("[")) continue;
                int eq = raw.IndexOf('=');
                // Skips lines with no '=' and lines where '=' is the first character, which would
                // give an empty key.
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim().ToLowerInvariant();
                if (FileCache.ContainsKey(key)) continue;
                FileCache[key] = raw.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The fallback of 1 makes FoodEitr return the configured amount unchanged.
        /// </summary>
        public static float PovFoodMultiplier() { return PovValue("Global food multiplier", 1f); }

        public static float PovBiomeHealth(string biome)
        {
            // If either switch is off, the result is 1. Unreadable switches fall back to 1 and so
            // count as on.
            if (PovValue("Difficulty system", 1f) < 0.5f || PovValue("Enabled", 1f) < 0.5f) return 1f;
            float mult = PovValue(biome + " health multiplier", 1f);
            float shared = PovValue("Enemy health scale", 1f) * PovValue("Difficulty ladder scale", 1f);
            // Example: a biome multiplier of 3 with a shared scale of 0.5 gives 1 + 2 × 0.5 = 2.
            // Results below 1 are clamped to 1.
            return Mathf.Max(1f, 1f + (mult - 1f) * shared);
        }

        private static bool _hooked;

        // When Path of Valheiman's settings change or are reloaded, the cached
        // values are dropped and the settings are applied again.
        private static void HookPov()
        {
            if (_hooked) return;
            // The flag is set before the null check, so if POV's config cannot be reached on the
            // first call, hooking is never tried again.
            _hooked = true;

            ConfigFile pov = PovConfig();
            if (pov == null) return;

            try
            {
                // Clearing ValueCache makes the next PovValue calls read the new values; FileCache
                // keeps its own 30-second timer.
                pov.SettingChanged += delegate { ValueCache.Clear(); Cfg.ApplyAll(); };
                pov.ConfigReloaded += delegate { ValueCache.Clear(); Cfg.ApplyAll(); };
            }
            catch { }
        }

        // ------------------------------------------------------------------ *
        //  Tagging this mod's cloth armour as Rune Shield gear
        // ------------------------------------------------------------------ *

        /// <summary>
        /// Any item carrying the m_customData entry "pov.defence.base = RuneShield"
        /// is treated by POV as Rune Shield gear, and setting it needs nothing
        /// from POV.
        ///
        /// Only this mod's helmets, chests and legs (prefabs starting with "Magic")
        /// are tagged, and only while POV is driving the balance.
        /// </summary>
        private const string PovBaseKey = "pov.defence.base";

        public static void TagRuneShield(ItemDrop.ItemData item, string prefab = null)
        {
            // Tags only while the POV profile and the setting are on, and only armour accepted by
            // IsOurArmor.
            if (!UsePov || PovRuneShield == null || !PovRuneShield.Value || !IsOurArmor(item, prefab)) return;

            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // An existing base value is never overwritten, so repeated calls leave the item as it
            // is.
            if (!item.m_customData.ContainsKey(PovBaseKey)) item.m_customData[PovBaseKey] = "RuneShield";
        }

        private static bool IsOurArmor(ItemDrop.ItemData item, string prefab)
        {
            if (item == null || item.m_shared == null) return false;
            var t = item.m_shared.m_itemType;
            if (t != ItemDrop.ItemData.ItemType.Helmet && t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs) return false;
            // When no prefab name is passed, as in the equip patch, the item's drop prefab name is
            // used.
            if (prefab == null) prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return prefab != null && prefab.StartsWith("Magic");
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class TagPrefabs
        {
            /// <summary>
            /// Priority.Last places this after higher-priority Awake postfixes, so items they add
            /// to m_items are tagged as well.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                if (__instance == null || __instance.m_items == null) return;
                foreach (GameObject go in __instance.m_items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;
                    TagRuneShield(drop.m_itemData, go.name);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        private static class TagOnEquip
        {
            // VeryHigh priority sets the tag before lower-priority EquipItem prefixes see the
            // item.
            [HarmonyPriority(Priority.VeryHigh)]
            private static void Prefix(ItemDrop.ItemData item) { TagRuneShield(item); }
        }

        // ------------------------------------------------------------------ *
        //  Making existing settings follow the new defaults, once
        // ------------------------------------------------------------------ *

        /// <summary>Pairs a setting with the default it had before this pass.</summary>
        private static KeyValuePair<Func<ConfigEntry<float>>, float> P(Func<ConfigEntry<float>> entry, float oldDefault)
        {
            // A Func is stored instead of the entry, so an entry is fetched only when
            // MigrateDefaults runs, and a failure to fetch it can be caught there.
            return new KeyValuePair<Func<ConfigEntry<float>>, float>(entry, oldDefault);
        }

        private static void MigrateDefaults()
        {
            // Once AppliedPass reaches Pass, the migration is skipped for good.
            if (AppliedPass.Value >= Pass) return;

            // Only entries still holding their old default are touched, so a
            // server that already tuned one of them keeps its value.
            var pairs = new List<KeyValuePair<Func<ConfigEntry<float>>, float>>
            {
                P(() => Biomes.Meadows.MeadowsConfig.TeaEitr, 15),
                P(() => Biomes.Meadows.MeadowsConfig.DartEitr, 6),
                P(() => Biomes.Meadows.MeadowsConfig.HartsEitr, 24),
                P(() => Biomes.Meadows.MeadowsConfig.HiveEitr, 30),
                P(() => Biomes.Meadows.MeadowsConfig.HiveTick, 0.25f),

                P(() => Biomes.BlackForest.BlackForestConfig.BrothEitr, 25),
                P(() => Biomes.BlackForest.BlackForestConfig.SeekerEitr, 9),
                P(() => Biomes.BlackForest.BlackForestConfig.EntombEitr, 28),
                P(() => Biomes.BlackForest.BlackForestConfig.LanternEitr, 35),
                P(() => Biomes.BlackForest.BlackForestConfig.LanternSpirit, 7),
                P(() => Biomes.BlackForest.BlackForestConfig.LanternDuration, 30),
                P(() => Biomes.BlackForest.BlackForestConfig.SeekerBlunt, 18),
                P(() => Biomes.BlackForest.BlackForestConfig.WispBlunt, 9),

                P(() => Biomes.Swamp.SwampConfig.BrewEitr, 40),
                P(() => Biomes.Swamp.SwampConfig.TetherStartEitr, 6),
                P(() => Biomes.Swamp.SwampConfig.TetherEitrPerSecond, 7),
                P(() => Biomes.Swamp.SwampConfig.TideEitr, 30),
                P(() => Biomes.Swamp.SwampConfig.BloomEitr, 40),
                P(() => Biomes.Swamp.SwampConfig.TideBlunt, 18),

                P(() => Biomes.Mountain.MountainConfig.ChowderEitr, 55),
                P(() => Biomes.Mountain.MountainConfig.WallEitr, 35),
                P(() => Biomes.Mountain.MountainConfig.GaleEitr, 25),
                P(() => Biomes.Mountain.MountainConfig.HowlSlash, 16),
                P(() => Biomes.Mountain.MountainConfig.HowlPierce, 8),
                P(() => Biomes.Mountain.MountainConfig.ShatterPierce, 30),
                P(() => Biomes.Mountain.MountainConfig.ShatterBlunt, 10),

                P(() => Biomes.Plains.PlainsConfig.TartEitr, 70),
                P(() => Biomes.Plains.PlainsConfig.GeyserEitr, 40),
                P(() => Biomes.Plains.PlainsConfig.NeedlePierce, 9),
                P(() => Biomes.Plains.PlainsConfig.BurstPierce, 55),
                P(() => Biomes.Plains.PlainsConfig.GeyserBlunt, 35),
                P(() => Biomes.Plains.PlainsConfig.FlareFire, 40),

                P(() => Biomes.Mistlands.MistlandsConfig.EchoBlunt, 10),
                P(() => Biomes.Mistlands.MistlandsConfig.EchoSpirit, 6),
                P(() => Biomes.Mistlands.MistlandsConfig.CollapseBlunt, 50),
                P(() => Biomes.Mistlands.MistlandsConfig.CollapseSpirit, 30),
            };

            int moved = 0;
            foreach (KeyValuePair<Func<ConfigEntry<float>>, float> pair in pairs)
            {
                ConfigEntry<float> entry = null;
                // An entry that throws or comes back null is skipped; because AppliedPass is still
                // set below, it is never moved later.
                try { entry = pair.Key(); } catch { }
                if (entry == null) continue;

                // An entry moves only if it still equals its old default and its current default
                // differs. Example: an old default of 15 with a value of 15 moves to the new
                // default, while a tuned value of 18 stays.
                if (Mathf.Abs(entry.Value - pair.Value) < 1e-4f &&
                    Mathf.Abs(entry.Value - (float)entry.DefaultValue) > 1e-4f)
                {
                    entry.Value = (float)entry.DefaultValue;
                    moved++;
                }
            }

            // The pass is marked done even when nothing moved, so the list is applied at most once
            // per config file.
            AppliedPass.Value = Pass;
            Log.Info("balance pass " + Pass + ": moved " + moved + " settings that were still at their old defaults to the new ones");
        }
    }
}
