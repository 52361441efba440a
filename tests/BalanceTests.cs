/*
 * Tests how Balance chooses between vanilla and Path of Valheiman (POV) rules, and how that choice
 * reaches spell power, spell damage, food eitr, armour tags and spell cost. The nested Pov helper
 * imitates POV by writing its settings file, registering the FakePov plugin with the BepInEx
 * chainloader, or both. It then clears Balance's private caches through reflection so the next
 * read sees the new state, and disposing it undoes all of this and re-applies settings. Tests
 * drive the game with Game.Run console commands and put back any setting they change in finally
 * blocks, so later tests start from defaults.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TelneNia;
using TelneNia.Spells;
using UnityEngine;
using Xunit;
using static Tests.StartTests;

namespace Tests;

/// <summary>
/// Carries the GUID that Pov writes into Chainloader.PluginInfos, so Balance can find an installed
/// POV without the real mod.
/// </summary>
[BepInPlugin("ta.fake.pov", "Path of Valheiman", "1.0.0")]
public class FakePov : BaseUnityPlugin { }

/// <summary>Balance: the profile, the POV numbers read live and from POV's file, power, migration, cost.</summary>
public class BalanceTests
{
    /// <summary>A Path of Valheiman that is installed (plug-in) and/or only has its settings file; undone on dispose.</summary>
    private sealed class Pov : IDisposable
    {
        private readonly GameObject _go;
        /// <summary>
        /// Balance reads POV's numbers from this settings file when the plugin itself is absent.
        /// </summary>
        private readonly string _file = Path.Combine(Paths.ConfigPath, "ta.PathOfValheiman.cfg");
        public readonly FakePov Plugin;

        /// <summary>
        /// With plugin false, POV exists only as a settings file, or not at all when file is also
        /// null.
        /// </summary>
        public Pov(bool plugin, string file = null)
        {
            // The file is written before Reset, so the cleared file cache is refilled from this
            // content.
            if (file != null) File.WriteAllText(_file, file);
            if (plugin)
            {
                _go = new GameObject("FakePov");
                Plugin = _go.AddComponent<FakePov>();
                // Without this entry Balance.PovLoaded stays false even though the component
                // exists.
                Chainloader.PluginInfos["ta.fake.pov"] = Plugin.Info;
            }
            // Runs last, so any earlier answer about POV's presence or values is discarded.
            Reset();
        }

        /// <summary>
        /// Clears the cached detection result, the cached POV plugin, the file timestamp and both
        /// value caches. Without this, Balance would keep serving answers from the previous test's
        /// setup.
        /// </summary>
        public static void Reset()
        {
            var b = typeof(Balance);
            b.GetField("_povLoaded", F).SetValue(null, null);
            b.GetField("_pov", F).SetValue(null, null);
            // DateTime.MinValue marks the file as never read, so the next lookup reloads it.
            b.GetField("_fileRead", F).SetValue(null, DateTime.MinValue);
            ((IDictionary)b.GetField("ValueCache", F).GetValue(null)).Clear();
            ((IDictionary)b.GetField("FileCache", F).GetValue(null)).Clear();
        }

        public void Dispose()
        {
            // Puts the profile back to Auto first, because several tests switch it to POV or
            // Vanilla.
            Game.Run("config Balance Profile Auto");
            if (Plugin != null)
            {
                Chainloader.PluginInfos.Remove("ta.fake.pov");
                // BepInEx created a config file for FakePov when the test bound entries, so that
                // file is removed too.
                File.Delete(Plugin.Config.ConfigFilePath);
                UnityEngine.Object.DestroyImmediate(_go);
            }
            File.Delete(_file);
            Reset();
            // Register and ApplyAll run after Reset, so item values are recomputed with POV gone.
            // For example, the tea's eitr returns to 30.
            Balance.Register();
            Cfg.ApplyAll();
        }
    }

    /// <summary>
    /// Static non-public flags, used to reach Balance's private fields and methods.
    /// </summary>
    private const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;

    [Fact]
    public void ProfileChoosesPovRulesWhenPovIsInstalled()
    {
        Game.Fresh();
        Assert.False(Balance.PovLoaded);
        Assert.False(Balance.UsePov);
        Assert.Equal("balance profile Auto -> Vanilla (Path of Valheiman not found)", Balance.ProfileText);
        using (new Pov(false))
        {
            // Forcing POV works even with no plugin and no file present.
            Game.Run("config Balance Profile POV");
            Assert.True(Balance.UsePov);
        }
        // The profile is Auto again here, because the previous Pov's Dispose set it.
        using (var pov = new Pov(true))
        {
            pov.Plugin.Config.Bind("Food", "Global food multiplier", 0.6f);
            pov.Plugin.Config.Bind("Difficulty", "Mountain health multiplier", 4f);
            Assert.True(Balance.PovLoaded);
            Assert.True(Balance.UsePov);
            Balance.Register();
            // Register rebuilds ProfileText. A Mountain health of 4 shows as damage x2, its square
            // root, and unset biomes show as x1.
            Assert.Equal("balance profile Auto -> POV (Path of Valheiman found: food x0.6, damage x2 Mountain, x1 Plains, x1 Mistlands)", Balance.ProfileText);
            Game.Run("config Balance Profile Vanilla");
            Assert.False(Balance.UsePov);
            // The Vanilla profile turns POV damage scaling off even while POV is installed.
            Assert.Equal(1f, Balance.DamageFactor("mountain_spirithowl"));
        }
        Assert.False(Balance.UsePov);
        Assert.Equal("balance profile Auto -> Vanilla (Path of Valheiman not found)", Balance.ProfileText);
    }

    [Fact]
    public void PowerGrowsWithQualityAndReachesTheSkill100Value()
    {
        var p = Game.Fresh();
        var wand = Game.Equip("MagicDawnfeatherWand", 3);
        var q1 = new ItemDrop.ItemData { m_quality = 1, m_shared = wand.m_shared };
        float basePower = SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, q1);
        // Quality 3 against quality 1 gives two bonus levels of 0.12, so 1 + 2 × 0.12 = 1.24.
        Assert.Equal(basePower * 1.24f, SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, wand), 4);
        p.GetSkills().CheatRaiseSkill("ElementalMagic", 100f, false);
        Assert.Equal(1.25f, SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, q1), 4);
        Assert.Equal(1.25f * 1.24f, SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, wand), 4);
        // With no player and no item, power falls back to 1.
        Assert.Equal(1f, Balance.Power(null, Skills.SkillType.ElementalMagic, null));
    }

    [Fact]
    public void PowerFollowsSkillAndItsThreeSettings()
    {
        var p = Game.Fresh();
        var wand = Game.Equip("MagicDawnfeatherWand", 3);
        // At skill 0, power equals PowerAtSkill0, which is 0.55.
        Assert.Equal(0.55f, SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, null), 4);
        p.GetSkills().CheatRaiseSkill("ElementalMagic", 50f, false);
        // Skill 50 sits halfway between 0.55 and 1.25: 0.55 + 0.5 × 0.7 = 0.9.
        Assert.Equal(0.9f, SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, null), 4);
        try
        {
            Game.Run("config Spells PowerAtSkill0 0.4", "config Spells PowerAtSkill100 2", "config Spells QualityBonusPerLevel 0.5");
            // With the new settings, skill 50 gives 0.4 + 0.5 × (2 − 0.4) = 1.2, and quality 3
            // multiplies that by 1 + 2 × 0.5 = 2.
            Assert.Equal(1.2f, SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, null), 4);
            Assert.Equal(1.2f * 2f, SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, wand), 4);
        }
        finally { Game.Run("config Spells PowerAtSkill0 0.55", "config Spells PowerAtSkill100 1.25", "config Spells QualityBonusPerLevel 0.12"); }
    }

    [Fact]
    public void ModFoodsKeepTheirEitrUnderPovFromItsFile()
    {
        Game.Fresh();
        var tea = Shared("MagicHoneyedTea");
        Assert.Equal(30f, tea.m_foodEitr);
        // A POV that has only its file, with a comment line that the parser must skip.
        using (new Pov(false, "[Food]\n# a comment\nGlobal food multiplier = 0.6\n"))
        {
            Game.Run("config Balance Profile POV");
            // The base eitr of 30 is divided by the 0.6 multiplier to restore 50, cancelling POV's
            // cut.
            Assert.Equal(50f, tea.m_foodEitr, 3);
            Assert.Equal(0.6f, Balance.PovFoodMultiplier());
            Game.Run("config Balance PovRestoreFoodEitr false");
            Assert.Equal(30f, tea.m_foodEitr);
            Game.Run("config Balance PovRestoreFoodEitr true");
            Assert.Equal(50f, tea.m_foodEitr, 3);
        }
        Assert.Equal(30f, tea.m_foodEitr);
        // At 1.5 the eitr is expected to stay at 30, so only a multiplier that lowers food is
        // undone.
        using (new Pov(false, "[Food]\nGlobal food multiplier = 1.5\n"))
        {
            Game.Run("config Balance Profile POV");
            Assert.Equal(30f, tea.m_foodEitr);
        }
    }

    [Fact]
    public void SpellDamageFollowsPovBiomeHealth()
    {
        Game.Fresh();
        Assert.Equal(1f, Balance.DamageFactor("mountain_spirithowl"));
        try
        {
            using (new Pov(false, "[Difficulty]\nMountain health multiplier = 4\nPlains health multiplier = 3\nEnemy health scale = 0.5\n"))
            {
                Game.Run("config Balance Profile POV");
                // The expected values fit the square root of 1 + (multiplier − 1) × Enemy health
                // scale. Mountain 4 gives √(1 + 3 × 0.5) = √2.5, and Plains 3 gives √2.
                Assert.Equal(Mathf.Sqrt(2.5f), Balance.DamageFactor("mountain_spirithowl"), 4);
                Assert.Equal(Mathf.Sqrt(2f), Balance.DamageFactor("plains_needlevolley"), 4);
                // The spell's biome prefix picks the multiplier. Mistlands has none in this file,
                // and the grimoire prefix maps to no biome, so both give 1.
                Assert.Equal(1f, Balance.DamageFactor("mistlands_echopulse"));
                Assert.Equal(1f, Balance.DamageFactor("grimoire_something"));
                Game.Run("config Balance PovDamageScaleStrength 0.5");
                // Strength 0.5 keeps half of the factor's distance from 1.
                Assert.Equal(1f + (Mathf.Sqrt(2f) - 1f) * 0.5f, Balance.DamageFactor("plains_needlevolley"), 4);
                Game.Run("config Balance PovScaleSpellDamage false");
                Assert.Equal(1f, Balance.DamageFactor("plains_needlevolley"));
            }
            // When POV's difficulty system is off, its biome multipliers are ignored.
            using (new Pov(false, "[Difficulty]\nDifficulty system = false\nMountain health multiplier = 4\n"))
            {
                Game.Run("config Balance Profile POV", "config Balance PovScaleSpellDamage true");
                Assert.Equal(1f, Balance.DamageFactor("mountain_spirithowl"));
            }
        }
        finally { Game.Run("config Balance PovDamageScaleStrength 1", "config Balance PovScaleSpellDamage true"); }
    }

    [Fact]
    public void PovFactorReachesTheHitAndTheTooltip()
    {
        var p = Game.Fresh();
        Game.Wait(0.7f);
        using (new Pov(false, "[Difficulty]\nMistlands health multiplier = 4\n"))
        {
            Game.Run("config Balance Profile POV");
            Game.Equip("MagicEchochitinWand");
            var troll = Game.Spawn("Troll", 8f);
            int m = Game.Mark();
            Game.Run("tooltip MagicEchochitinWand");
            Assert.Contains("44 blunt + 24 spirit to each foe", Game.Printed(m));
            Game.Run("tap Mouse0");
            Game.Wait(1.5f);
            // The troll's health is expected to drop by the hit scaled by skill-0 power 0.55 and
            // the POV factor 2, which is √4 from Mistlands 4.
            Assert.Equal(600f - 34f * 0.55f * 2f, troll.GetHealth(), 1);
        }
    }

    [Fact]
    public void ModArmourIsTaggedRuneShieldUnderPov()
    {
        Game.Fresh();
        try
        {
            // Equipped before the profile switches to POV, so this hood gets no tag.
            var hood = Game.Equip("MagicHerdwardHood");
            Assert.False(hood.m_customData.ContainsKey("pov.defence.base"));
            Game.Run("config Balance Profile POV");
            var tunic = Game.Equip("MagicHerdwardTunic");
            var wand = Game.Equip("MagicDawnfeatherWand");
            Game.Run("give MagicHerdwardLeggings");
            var legs = Game.P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "MagicHerdwardLeggings");
            // A tag set beforehand must survive equipping.
            legs.m_customData["pov.defence.base"] = "Other";
            Game.Run("equip MagicHerdwardLeggings");
            Assert.Equal("RuneShield", tunic.m_customData["pov.defence.base"]);
            Assert.Equal("Other", legs.m_customData["pov.defence.base"]);
            Assert.False(wand.m_customData.ContainsKey("pov.defence.base"));
            // Unequipping and re-equipping the hood re-runs tagging with the option off.
            Game.Run("config Balance PovRuneShieldArmor false", "unequip MagicHerdwardHood", "equip MagicHerdwardHood");
            Assert.False(hood.m_customData.ContainsKey("pov.defence.base"));
        }
        finally { Game.Run("config Balance Profile Auto", "config Balance PovRuneShieldArmor true"); }
    }

    [Fact]
    public void PovSettingChangesReapplyAtOnce()
    {
        Game.Fresh();
        var tea = Shared("MagicHoneyedTea");
        var hooked = typeof(Balance).GetField("_hooked", F);
        using (var pov = new Pov(true))
        {
            var food = pov.Plugin.Config.Bind("Food", "Global food multiplier", 0.6f);
            // Clearing _hooked makes Register subscribe again to the freshly bound FakePov config
            // entries.
            hooked.SetValue(null, false);
            Balance.Register();
            Cfg.ApplyAll();
            Assert.Equal(50f, tea.m_foodEitr, 3);
            food.Value = 0.5f;
            // A change in memory reapplies at once: 30 / 0.5 = 60.
            Assert.Equal(60f, tea.m_foodEitr, 3);
            string path = pov.Plugin.Config.ConfigFilePath;
            File.WriteAllText(path, File.ReadAllText(path).Replace("= 0.5", "= 0.75"));
            pov.Plugin.Config.Reload();
            // Editing the file and reloading also reapplies: 30 / 0.75 = 40.
            Assert.Equal(40f, tea.m_foodEitr, 3);
        }
        Assert.Equal(30f, tea.m_foodEitr);
    }

    [Fact]
    public void BalancePassMovesOnlyOldDefaultsOnce()
    {
        Game.Fresh();
        var pass = (BepInEx.Configuration.ConfigEntry<int>)typeof(Balance).GetField("AppliedPass", F).GetValue(null);
        var tea = TelneNia.Biomes.Meadows.MeadowsConfig.TeaEitr;
        var dart = TelneNia.Biomes.Meadows.MeadowsConfig.DartEitr;
        float dartWas = dart.Value;
        try
        {
            // Pass 0 makes MigrateDefaults behave as on a config that predates the balance pass.
            pass.Value = 0;
            tea.Value = 15f;
            dart.Value = 7f;
            int m = Game.Mark();
            typeof(Balance).GetMethod("MigrateDefaults", F).Invoke(null, null);
            Assert.Contains("balance pass 1: moved 1 settings that were still at their old defaults to the new ones", Game.Printed(m));
            Assert.Equal(30f, tea.Value);
            Assert.Equal(30f, Shared("MagicHoneyedTea").m_foodEitr);
            // Only values still at an old default move, so the dart's 7 is left alone.
            Assert.Equal(7f, dart.Value);
            Assert.Equal(1, pass.Value);
            tea.Value = 15f;
            m = Game.Mark();
            typeof(Balance).GetMethod("MigrateDefaults", F).Invoke(null, null);
            // With the pass already recorded as 1, a second run changes nothing, even though the
            // tea is back at 15.
            Assert.DoesNotContain("balance pass", Game.Printed(m));
            Assert.Equal(15f, tea.Value);
        }
        finally { pass.Value = 1; tea.Value = 30f; dart.Value = dartWas; }
    }

    [Fact]
    public void WeaponCastPaysMistfedAndClearSightInMist()
    {
        var p = Game.Fresh();
        // Saved and restored because the test switches the biome with the biome command.
        var was = Heightmap.StandInBiome;
        float Cast()
        {
            Game.Wait(1.5f);
            // Refills eitr before each cast, so the cost is never capped by an empty pool.
            p.AddEitr(200f);
            float e0 = p.GetEitr();
            Game.Run("tap Mouse0");
            Game.S.Frames(2);
            return e0 - p.GetEitr();
        }
        try
        {
            float listed = SpellBook.ForWeapon(Game.Equip("MagicEchochitinWand"), false).Eitr;
            Game.Run("give MagicRoyalMistCustard", "use MagicRoyalMistCustard");
            Assert.Equal(0.9f * listed, Cast(), 2);
            Game.Equip("MagicMistseerCowl");
            Game.Equip("MagicMistseerRobe");
            Game.Equip("MagicMistseerLeggings");
            // The Mistseer set alone gives no discount outside the mist.
            Assert.Equal(0.9f * listed, Cast(), 2);
            Game.Run("biome Mistlands");
            // In the Mistlands both discounts multiply: 0.85 × 0.9 of the listed cost.
            Assert.Equal(0.85f * 0.9f * listed, Cast(), 2);
            Assert.Equal(100f, SpellCost.Apply(null, 100f));
        }
        finally { Heightmap.StandInBiome = was; }
    }
}
