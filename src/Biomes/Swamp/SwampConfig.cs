/*
 * Declares the tunable numbers and switches of the Swamp content as static config entries and
 * binds them in Bind. They are grouped in sections for the wand, staff, armor set, set bonus,
 * brew, resources, grimoire and visuals, and other code reads their Value at use time. A second
 * class, SwampFx, registers the named light, sound and vanilla effects that spells later fire by
 * key through SpellFx. Bind must run before anything reads an entry, since each field stays null
 * until it is bound.
 */
using BepInEx.Configuration;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Swamp
{
    /// <summary>
    /// Holds only entry handles; the defaults and player-facing descriptions live in Bind, so a new
    /// setting needs both a field here and a Cfg call there.
    /// </summary>
    internal static class SwampConfig
    {
        /// <summary>
        /// Siphon Tether settings. TetherRange and TetherCone feed target picking in
        /// SiphonTetherSpell.Pick, and TetherStartEitr replaces the spell's own Eitr cost in
        /// SwampSpells.Register.
        /// </summary>
        public static ConfigEntry<float> TetherStartEitr, TetherEitrPerSecond, TetherDamagePerSecond, TetherHealFraction,
            TetherRange, TetherCone, TetherBreakRange, TetherMaxDuration, TetherMinDuration, TetherTick,
            TetherSightGrace;
        /// <summary>
        /// Grave Tide settings; SoakDuration and SoakSlow are copied onto the Soaked status effect
        /// in SwampSpells.Register, with the slow stored negated.
        /// </summary>
        public static ConfigEntry<float> TideEitr, TideCooldown, TideRange, TideWidth, TideBlunt, TidePush,
            SoakDuration, SoakSlow;
        public static ConfigEntry<bool> TideWet;
        /// <summary>
        /// Rot Bloom totem settings; BloomCenter and BloomStackReset are bound under the keys
        /// PullDeadZone and PullChainReset, so search by key when tracing them in the config file.
        /// </summary>
        public static ConfigEntry<float> BloomEitr, BloomCooldown, BloomDuration, BloomRadius, BloomInterval,
            BloomPull, BloomPoison, BloomBlunt, BloomStaggerFirst, BloomStaggerStep, BloomStaggerMax, BloomStackReset,
            BloomCenter;
        public static ConfigEntry<bool> BloomCleanse;
        /// <summary>
        /// Mirebound armor pieces and the Bog-blooded set bonus they grant together.
        /// </summary>
        public static ConfigEntry<float> HoodArmor, TunicArmor, LeggingsArmor, ArmorPerLevel, PieceEitrRegen,
            MovementModifier, SetEitrRegen, Lifesteal, LifestealMax;
        public static ConfigEntry<bool> PoisonVeryResistant, IgnoreWetEitr;
        /// <summary>
        /// Mire turnip brew as food, plus the Leechblood buff it gives.
        /// </summary>
        public static ConfigEntry<float> BrewHealth, BrewStamina, BrewEitr, BrewDuration, BrewRegen,
            LeechbloodDuration, LeechbloodEitrRegen, LeechbloodBlood;
        public static ConfigEntry<int> BrewCraftAmount;
        /// <summary>
        /// Extra Mireglass drop from muddy scrap piles: a chance plus an integer count range.
        /// </summary>
        public static ConfigEntry<float> MudPileChance;
        public static ConfigEntry<int> MudPileMin, MudPileMax;
        /// <summary>
        /// Bonewrit Codex, the third grimoire tier: eitr regen, spell slots and kill heal.
        /// </summary>
        public static ConfigEntry<float> Tier3EitrRegen, Tier3KillHeal, Tier3KillHealFraction;
        public static ConfigEntry<int> Tier3Slots;
        public static ConfigEntry<bool> AuraVisible;

        /// <summary>
        /// Each Cfg.F or Cfg.I call takes the section, the key, the default and the description,
        /// followed by a pair of numbers. Several keys differ from their field names, for example
        /// TetherDamagePerSecond is bound as DrainPerSecond.
        /// </summary>
        public static void Bind()
        {
            const string wand = "Swamp.LeechfangWand";
            // At defaults the cast costs 3 eitr up front, then 5 eitr per second while the tether
            // holds.
            TetherStartEitr = Cfg.F(wand, "SiphonTetherEitr", 3f, "Eitr paid when the tether is cast.", 0f, 200f);
            TetherEitrPerSecond = Cfg.F(wand, "EitrPerSecond", 5f, "Eitr drained from you per second while the tether holds.", 0f, 200f);
            // With DrainPerSecond 14 and Tick 0.25, each tick is worth 3.5 health before power,
            // and HealFraction 0.5 returns 1.75 of that to the caster.
            TetherDamagePerSecond = Cfg.F(wand, "DrainPerSecond", 14f,
                "Health drained from the foe per second (true damage, times skill/quality power).", 0f, 500f);
            TetherHealFraction = Cfg.F(wand, "HealFraction", 0.5f,
                "Share of the drained health you get back (0.5 = half).", 0f, 5f);
            // CastRange only limits picking, while BreakRange governs the held tether, so at
            // defaults a foe caught at 16 m can back off to 20 m before it snaps. The two are
            // separate entries.
            TetherRange = Cfg.F(wand, "CastRange", 16f, "How far the tether reaches when cast (m).", 1f, 60f);
            TetherCone = Cfg.F(wand, "AimCone", 20f, "Half-angle of the aim cone the target is picked in (degrees).", 1f, 90f);
            TetherBreakRange = Cfg.F(wand, "BreakRange", 20f, "The tether snaps when the foe gets further away than this (m).", 1f, 80f);
            // MaxDuration and MinDuration are independent entries; by its description, even a
            // quick click holds the tether for 0.75 s at default.
            TetherMaxDuration = Cfg.F(wand, "MaxDuration", 10f, "Longest a tether can be held (s).", 0.5f, 60f);
            TetherMinDuration = Cfg.F(wand, "MinDuration", 0.75f,
                "A tether always lasts at least this long, even on a quick click (s).", 0f, 10f);
            TetherTick = Cfg.F(wand, "Tick", 0.25f, "Seconds between drain ticks.", 0.05f, 2f);
            TetherSightGrace = Cfg.F(wand, "LineOfSightGrace", 0.5f,
                "Seconds the foe may be out of sight (behind a wall) before the tether snaps.", 0f, 10f);

            // The staff's primary and secondary spells share this section; their Eitr and cooldown
            // entries are pushed onto the spell objects by SwampSpells.Register.
            const string staff = "Swamp.BogtideStaff";
            TideEitr = Cfg.F(staff, "GraveTideEitr", 26f, "Eitr cost of Grave Tide (primary).", 0f, 200f);
            TideCooldown = Cfg.F(staff, "GraveTideGrimoireCooldown", 8f, "Seconds between Grave Tide casts from the Grimoire.", 0f, 120f);
            TideRange = Cfg.F(staff, "WaveRange", 10f, "How far the wave travels (m). The wave's look scales with it.", 2f, 40f);
            TideWidth = Cfg.F(staff, "WaveWidth", 5f, "Width of the wave (m).", 1f, 30f);
            TideBlunt = Cfg.F(staff, "WaveBlunt", 26f, "Blunt damage to each foe the wave hits (times power).", 0f, 500f);
            TidePush = Cfg.F(staff, "WavePush", 70f, "How hard the wave pushes foes forward.", 0f, 500f);
            SoakDuration = Cfg.F(staff, "SoakedDuration", 6f, "Seconds a foe stays Soaked.", 0f, 60f);
            // Stored as a positive share here and negated in SwampSpells.Register, so 0.35 becomes
            // a speed modifier of -0.35.
            SoakSlow = Cfg.F(staff, "SoakedSlow", 0.35f, "How much Soaked cuts movement speed (0.35 = 35% slower).", 0f, 1f);
            TideWet = Cfg.B(staff, "SoakedAddsWet", true, "Soaked foes also get the game's Wet status.");
            BloomEitr = Cfg.F(staff, "RotBloomEitr", 32f, "Eitr cost of Rot Bloom (secondary).", 0f, 200f);
            BloomCooldown = Cfg.F(staff, "RotBloomGrimoireCooldown", 25f, "Seconds between Rot Bloom casts from the Grimoire.", 0f, 300f);
            BloomDuration = Cfg.F(staff, "BloomDuration", 20f, "Seconds the totem stands.", 1f, 300f);
            BloomRadius = Cfg.F(staff, "PullRadius", 8f, "Radius of the pull and the cleanse (m). The vine ring and the pulse look scale with it.", 1f, 30f);
            BloomInterval = Cfg.F(staff, "PulseSeconds", 1.5f, "Seconds between pulses.", 0.5f, 30f);
            // Going by its description, pull strength runs from 60% close in to full at the rim
            // and drops to none inside PullDeadZone, 1.2 m at default.
            BloomPull = Cfg.F(staff, "PullStrength", 55f,
                "How hard each pulse pulls foes toward the totem (full at the rim, 60% close in; none within PullDeadZone).", 0f, 500f);
            BloomCenter = Cfg.F(staff, "PullDeadZone", 1.2f,
                "Foes this close to the totem are not pulled any more (stops them bouncing around the stalk), but still build stagger (m).", 0f, 10f);
            BloomBlunt = Cfg.F(staff, "PullBlunt", 2f,
                "Blunt damage of each pull (times power). It carries the stagger, so a foe immune to blunt is not staggered.", 0f, 200f);
            // Going by these descriptions, the n-th pull in a chain fills First + (n-1) × Step of
            // the bar, capped by PullStaggerMax. At defaults that gives 0.25, 0.40, 0.55, 0.70 and
            // 0.85, then 1.00 from the sixth pull on.
            BloomStaggerFirst = Cfg.F(staff, "PullStaggerFirst", 0.25f,
                "Share of a foe's stagger bar the first pull fills (0.25 = a quarter).", 0f, 2f);
            BloomStaggerStep = Cfg.F(staff, "PullStaggerStep", 0.15f,
                "Each further pull in a row fills this much more than the one before (0.25, 0.40, 0.55, ...). Most foes stagger on the 4th pull.", 0f, 2f);
            BloomStaggerMax = Cfg.F(staff, "PullStaggerMax", 1f,
                "Most of the stagger bar a single pull can fill.", 0f, 3f);
            BloomStackReset = Cfg.F(staff, "PullChainReset", 3.5f,
                "The chain starts over when a foe goes this long without being pulled (left the ring), and after it staggers (s).", 0.5f, 30f);
            BloomPoison = Cfg.F(staff, "PulsePoison", 3f, "Poison damage of each pulse on foes in range (times power, 0 = none).", 0f, 500f);
            BloomCleanse = Cfg.B(staff, "CleansePoison", true, "Each pulse removes poison from you and other players in range.");

            const string set = "Swamp.Mirebound";
            HoodArmor = Cfg.F(set, "HoodArmor", 6f, "Armor of the Mirebound Cowl.", 0f, 200f);
            TunicArmor = Cfg.F(set, "TunicArmor", 8f, "Armor of the Mirebound Shroud.", 0f, 200f);
            LeggingsArmor = Cfg.F(set, "LeggingsArmor", 8f, "Armor of the Mirebound Wraps.", 0f, 200f);
            // By its description the hood gets half the upgrade step, so at default the hood gains
            // 1 armor per level and the tunic and leggings 2.
            ArmorPerLevel = Cfg.F(set, "ArmorPerLevel", 2f, "Armor per upgrade (the hood gets half).", 0f, 50f);
            // Regen entries in this file are shares, so 0.09 per piece and 0.18 for the set read
            // as +9% and +18% eitr regen.
            PieceEitrRegen = Cfg.F(set, "EitrRegenPerPiece", 0.09f, "Eitr regen per piece (0.09 = +9%).", 0f, 2f);
            MovementModifier = Cfg.F(set, "MovementModifier", 0f,
                "Movement speed modifier of each piece, like vanilla armor (-0.05 = 5% slower; 0 = no penalty, as before 0.8.4).",
                -0.5f, 0.5f);

            const string bonus = "Swamp.BogBlooded";
            SetEitrRegen = Cfg.F(bonus, "SetEitrRegenBonus", 0.18f,
                "Bog-blooded set bonus eitr regen (0.18 = +18%).", 0f, 5f);
            // Chooses between two resistance grades rather than turning poison resistance off.
            PoisonVeryResistant = Cfg.B(bonus, "PoisonVeryResistant", false,
                "Poison resistance of the set bonus: false = resistant, true = very resistant.");
            // At defaults a blood magic hit heals 15% of its damage, capped at 12 per hit: a
            // 100-damage hit heals 12, not 15.
            Lifesteal = Cfg.F(bonus, "BloodMagicLifesteal", 0.15f,
                "Share of your blood magic spell damage you heal (0.15 = 15%).", 0f, 2f);
            LifestealMax = Cfg.F(bonus, "LifestealMaxPerHit", 12f, "Most health one hit can heal you.", 0f, 500f);
            IgnoreWetEitr = Cfg.B(bonus, "NoWetEitrPenalty", true,
                "While the set is worn, being Wet never lowers your eitr regen.");

            const string brew = "Swamp.MireTurnipBrew";
            BrewHealth = Cfg.F(brew, "Health", 14f, "Health from the brew.", 0f, 200f);
            BrewStamina = Cfg.F(brew, "Stamina", 10f, "Stamina from the brew.", 0f, 200f);
            BrewEitr = Cfg.F(brew, "Eitr", 50f, "Eitr from the brew.", 0f, 300f);
            // BrewDuration and LeechbloodDuration are separate entries: at defaults the food lasts
            // 1800 s and the buff 600 s.
            BrewDuration = Cfg.F(brew, "Duration", 1800f, "How long the food lasts (s).", 60f, 7200f);
            BrewRegen = Cfg.F(brew, "HealthRegen", 1f, "Health regen per tick while the food lasts.", 0f, 20f);
            LeechbloodDuration = Cfg.F(brew, "LeechbloodDuration", 600f, "Seconds of the Leechblood buff.", 0f, 7200f);
            LeechbloodEitrRegen = Cfg.F(brew, "LeechbloodEitrRegen", 0.15f,
                "Leechblood eitr regen (0.15 = +15%).", 0f, 5f);
            LeechbloodBlood = Cfg.F(brew, "LeechbloodBloodMagicLevels", 5f, "Blood Magic skill levels Leechblood adds.", 0f, 50f);
            BrewCraftAmount = Cfg.I(brew, "CraftAmount", 2, "Brews made per craft.", 1, 20);

            // By the descriptions, Mireglass is rolled with MudPileChance and, on success, drops
            // between MudPileMin and MudPileMax pieces.
            MudPileChance = Cfg.F("Resources", "MudPileMireglassChance", 0.25f,
                "Chance a muddy scrap pile also drops Mireglass when mined (0.25 = 25%).", 0f, 1f);
            MudPileMin = Cfg.I("Resources", "MudPileMireglassMin", 1, "Fewest Mireglass from a muddy scrap pile.", 0, 50);
            MudPileMax = Cfg.I("Resources", "MudPileMireglassMax", 2, "Most Mireglass from a muddy scrap pile.", 0, 50);

            const string grimoire = "Grimoire";
            Tier3EitrRegen = Cfg.F(grimoire, "Tier3EitrRegen", 0.2f, "Bonewrit Codex eitr regen (0.2 = +20%).", 0f, 5f);
            Tier3Slots = Cfg.I(grimoire, "Tier3Slots", 2, "Spell slots of the Bonewrit Codex.", 1, 4);
            // Tier3KillHeal is flat and Tier3KillHealFraction adds a share of max health: with 200
            // max health, a kill heals 6 + 4 = 10 at defaults.
            Tier3KillHeal = Cfg.F(grimoire, "Tier3KillHeal", 6f, "Bonewrit Codex: health you get back when one of your spells kills a foe.", 0f, 500f);
            Tier3KillHealFraction = Cfg.F(grimoire, "Tier3KillHealMaxHealthShare", 0.02f,
                "Bonewrit Codex: extra kill heal as a share of your max health (0.02 = 2%).", 0f, 1f);

            // Controls only the set's mist visual; nothing else in this file reads it.
            AuraVisible = Cfg.B("Visuals", "BogBloodedAura", true,
                "The low blood mist round your feet while the Bog-blooded set is worn.", false, true);
        }
    }

    /// <summary>
    /// Registers the Swamp effect definitions with SpellFx under string keys. SpellFx.Burst calls
    /// refer to these keys, as SiphonTetherSpell does with siphontether_cast and siphontether_snap,
    /// so a key renamed here must be renamed at each call site.
    /// </summary>
    internal static class SwampFx
    {
        /// <summary>Effects used by Swamp spells.</summary>
        public static void Define()
        {
            // Blood tones light the tether, lifesteal and set effects; mire glass tones light the
            // tide and bloom effects.
            Color blood = Swamp.BloodGlow, glass = Swamp.MireGlow;
            // Procedural entries are lambdas, so each light is built only when SpellFx invokes
            // them with the effect's transform, not during Define.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "siphontether_cast", Life = 1.2f,
                Procedural = t => Light(t, blood, 3f, 1.2f)
            });
            // Unlike the one-shot bursts, the beam sets no Life and loops its sound.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "siphontether_beam", Clip = "sfx_siphontether_loop", LoopSound = true,
                Procedural = t => Light(t, blood, 2.5f, 0.8f)
            });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "siphontether_drain",
                Procedural = t => Light(t, blood, 2f, 0.8f)
            });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "siphontether_heal",
                Procedural = t => Light(t, blood, 2f, 0.6f, 1.1f)
            });
            // Snap shows vanilla hit sparks and is the burst SiphonTetherSpell plays when no foe
            // qualifies.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "siphontether_snap", Life = 1.2f, VanillaFx = new[] { "vfx_HitSparks" }
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "gravetide_cast", Life = 1.5f,
                Procedural = t => Light(t, glass, 3f, 1f, 1.2f)
            });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "gravetide_wave", Clip = "sfx_gravetide_wave", Life = 3f,
                Shake = 0.45f, ShakeRange = 10f, VanillaFx = new[] { "vfx_water_surface" }
            });
            // Soaked and wither entries carry only a key and a lifetime, with no light, clip or
            // vanilla effect listed.
            SpellFx.Define(new SpellFx.Def { Key = "gravetide_soaked", Life = 7f });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "gravetide_splash", Life = 1.5f, VanillaFx = new[] { "vfx_water_hit" }
            });

            SpellFx.Define(new SpellFx.Def
            {
                Key = "rotbloom_plant", Life = 2f,
                Procedural = t => Light(t, glass, 4f, 1.4f, 1.15f)
            });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "rotbloom", Clip = "sfx_rotbloom_loop", LoopSound = true,
                Procedural = t => Light(t, glass, 5f, 1f, 1.1f)
            });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "rotbloom_pulse", Life = 1.6f, Shake = 0.15f, ShakeRange = 7f,
                Procedural = t => Light(t, glass, 5f, 1.6f, 0.6f)
            });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "rotbloom_cleanse", Life = 1.5f, VanillaFx = new[] { "vfx_creature_soothed" }
            });
            SpellFx.Define(new SpellFx.Def { Key = "rotbloom_wither", Life = 2f });

            SpellFx.Define(new SpellFx.Def { Key = "bogblooded_aura" });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "bogblooded_lifesteal", Life = 1f,
                Procedural = t => Light(t, blood, 2f, 0.8f, 1.1f)
            });

            SpellFx.Define(new SpellFx.Def { Key = "mireglass_glow", Clip = "sfx_mireglass_hum", LoopSound = true });
            SpellFx.Define(new SpellFx.Def
            {
                Key = "mirebrew_drink", VanillaSfx = new[] { "sfx_eat" }, Life = 2.5f
            });
        }

        /// <summary>
        /// Adds a colored light under the given transform, raised by height metres, and returns the
        /// light's GameObject as the Procedural lambdas need.
        /// </summary>
        private static GameObject Light(Transform t, Color c, float range, float intensity, float height = 0f)
        {
            return Util.Placeholder.AddLight(t, c, range, intensity, new Vector3(0f, height, 0f)).gameObject;
        }
    }
}
