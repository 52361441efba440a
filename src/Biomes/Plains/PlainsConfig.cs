/*
 * Declares the tunable numbers for the Plains content (three spells, the Sunscorched armor, the
 * sun-tart, Sunglass drops and the fifth grimoire tier) as static BepInEx ConfigEntry fields, and
 * fills them all in one Bind call. Every field stays null until Bind runs, so Bind has to come
 * before any reader. The Cfg.Live callback in PlainsSpells.Register reads the eitr, cooldown,
 * glue, slow and blind entries, and would throw on .Value if Bind had not run first. Each Cfg call
 * gets a section, a key, a default, a description and two trailing numbers that act as the entry's
 * low and high ends. Section names follow the item, not the field groups below, so a field can
 * land in another section than its group suggests.
 */
using BepInEx.Configuration;

namespace TelneNia.Biomes.Plains
{
    internal static class PlainsConfig
    {
        // NEEDLE VOLLEY
        public static ConfigEntry<float> NeedleEitr, NeedleCooldown, NeedleSpeed, NeedleRange, NeedleSpread;
        public static ConfigEntry<float> NeedleInterval;
        public static ConfigEntry<float> NeedlePierce, NeedlePoison;
        public static ConfigEntry<float> PiercedDuration, BurstPierce, BurstStagger;
        /// <summary>
        /// These are ints because they count stingers and stacks. At the defaults of 3 and 5, one
        /// fully landed volley leaves a foe at 3 stacks, and part of a second volley bursts it.
        /// </summary>
        public static ConfigEntry<int> NeedleCount, PiercedStacks;
        /// <summary>
        /// Declared among the Needle Volley fields but bound in the Plains.KingbrandStaff section.
        /// </summary>
        public static ConfigEntry<float> StaffBlunt;

        // PITCH GEYSER
        public static ConfigEntry<float> GeyserEitr, GeyserCooldown, GeyserRange, GeyserSnap;
        public static ConfigEntry<float> GeyserRadius, GeyserBlunt, GeyserPoison;
        /// <summary>
        /// GlueDuration sets the lifetime of both the normal and the boss glue effects.
        /// PlainsSpells negates BossSlow and PoolSlow into speed modifiers, so the default PoolSlow
        /// of 0.4 becomes -0.4.
        /// </summary>
        public static ConfigEntry<float> GlueDuration, BossSlow, PoolRadius, PoolDuration, PoolSlow;
        /// <summary>
        /// By the descriptions' terms, the defaults give a 6 s burn at one tick per 0.5 s, about 12
        /// ticks, so a foe that stays in the pool takes up to roughly 144 fire at power 1.
        /// </summary>
        public static ConfigEntry<float> BurnDuration, BurnFire, BurnTick;

        // KINGBRAND
        public static ConfigEntry<float> BrandEitr, BrandCooldown, BrandRange, BrandCone, BrandDuration;
        public static ConfigEntry<float> FlareRadius, FlareFire, FlareSpirit, FlarePush;
        /// <summary>
        /// PlainsSpells copies BlindDuration into the blind effect's lifetime and BlindSlow,
        /// negated, into its speed modifier.
        /// </summary>
        public static ConfigEntry<float> BlindDuration, BlindSlow;

        // SUNSCORCHED
        public static ConfigEntry<float> HoodArmor, RobeArmor, LeggingsArmor, ArmorPerLevel, PieceEitrRegen;
        public static ConfigEntry<float> MovementModifier;
        /// <summary>
        /// These three apply only with the full set. SquitoReduction is a share, so 0.5 halves a
        /// deathsquito hit and 1 removes it.
        /// </summary>
        public static ConfigEntry<float> SetEitrRegen, DaylightEitrRegen, SquitoReduction;

        // CLOUDBERRY SUN-TART
        public static ConfigEntry<float> TartHealth, TartStamina, TartEitr, TartDuration, TartRegen;
        public static ConfigEntry<float> SunlitDuration, SunlitEitrRegen;
        /// <summary>
        /// Tarts per craft, an int from 1 to 20.
        /// </summary>
        public static ConfigEntry<int> TartCraftAmount;

        // SUNGLASS
        public static ConfigEntry<float> ShamanChance;
        /// <summary>
        /// ShamanChance is a 0 to 1 probability, and the two ints bound how many Sunglass one drop
        /// gives.
        /// </summary>
        public static ConfigEntry<int> ShamanMin, ShamanMax;

        // SUNSCRIBED LEDGER — the tier 5 of the grimoire
        public static ConfigEntry<float> Tier5EitrRegen, Tier5RefundChance, Tier5RefundShare;
        /// <summary>
        /// Bound in the Grimoire.Tier5 section rather than a Plains section.
        /// </summary>
        public static ConfigEntry<int> Tier5Slots;

        // heat shimmer around the wearer
        public static ConfigEntry<bool> AuraVisible;

        /// <summary>
        /// Eitr costs take 0 to 200 and grimoire cooldowns 0 to 120 seconds, per their trailing
        /// bounds.
        /// </summary>
        public static void Bind()
        {
            NeedleEitr = Cfg.F("Plains.SquitoneedleWand", "NeedleVolleyEitr", 10f, "Eitr cost of one Needle Volley.", 0, 200);
            NeedleCooldown = Cfg.F("Plains.SquitoneedleWand", "NeedleVolleyGrimoireCooldown", 1.5f, "Seconds between Needle Volley casts from the Grimoire.", 0, 120);
            NeedleCount = Cfg.I("Plains.SquitoneedleWand", "StingersPerVolley", 3, "Stingers fired by one volley.", 1, 10);
            // With 3 stingers at 0.07 s, the last one leaves 0.14 s after the first. The 0.5 cap
            // means even a 10-stinger volley spans at most 4.5 s.
            NeedleInterval = Cfg.F("Plains.SquitoneedleWand", "StingerInterval", 0.07f, "Seconds between the stingers of one volley.", 0, 0.5f);
            NeedleSpread = Cfg.F("Plains.SquitoneedleWand", "StingerSpread", 2.5f, "Random spread of each stinger (degrees).", 0, 20);
            NeedleSpeed = Cfg.F("Plains.SquitoneedleWand", "StingerSpeed", 45f, "Stinger flight speed (m/s).", 5, 150);
            NeedleRange = Cfg.F("Plains.SquitoneedleWand", "StingerRange", 35f, "How far a stinger flies (m).", 5, 100);
            // Scaled by power: at power 1.5, the default 12 becomes 18 pierce per stinger.
            NeedlePierce = Cfg.F("Plains.SquitoneedleWand", "StingerPierce", 12f, "Pierce damage of each stinger (times skill/quality power).", 0, 500);
            NeedlePoison = Cfg.F("Plains.SquitoneedleWand", "StingerPoison", 3f, "Poison damage of each stinger (times power).", 0, 500);
            // With its low end at 2, a burst always takes at least two stinger hits.
            PiercedStacks = Cfg.I("Plains.SquitoneedleWand", "PiercedStacksToBurst", 5, "Pierced stacks on one foe that make it burst.", 2, 20);
            PiercedDuration = Cfg.F("Plains.SquitoneedleWand", "PiercedDuration", 6f, "Seconds a foe keeps its Pierced stacks after your last stinger hit it.", 1, 60);
            BurstPierce = Cfg.F("Plains.SquitoneedleWand", "BurstPierce", 70f, "Pierce damage of the burst at full stacks (times power).", 0, 1000);
            BurstStagger = Cfg.F("Plains.SquitoneedleWand", "BurstStagger", 3f, "Stagger multiplier of the burst.", 0, 20);
            StaffBlunt = Cfg.F("Plains.KingbrandStaff", "StaffBlunt", 30f, "The staff's own blunt damage (tooltip).", 0, 500);

            GeyserEitr = Cfg.F("Plains.KingbrandStaff", "PitchGeyserEitr", 36f, "Eitr cost of Pitch Geyser.", 0, 200);
            GeyserCooldown = Cfg.F("Plains.KingbrandStaff", "PitchGeyserGrimoireCooldown", 10f, "Seconds between Pitch Geyser casts from the Grimoire.", 0, 120);
            GeyserRange = Cfg.F("Plains.KingbrandStaff", "GeyserRange", 25f, "How far away you can raise the geyser (m).", 3, 80);
            // At 0, a foe has to stand right at the aimed point to get the geyser under it.
            GeyserSnap = Cfg.F("Plains.KingbrandStaff", "GeyserSnapToFoe", 3f, "A foe this close to the aimed point gets the geyser right under it (m).", 0, 10);
            GeyserRadius = Cfg.F("Plains.KingbrandStaff", "EruptRadius", 2.5f, "Radius of the eruption that hits and glues (m).", 0.5f, 10);
            GeyserBlunt = Cfg.F("Plains.KingbrandStaff", "EruptBlunt", 60f, "Blunt damage of the eruption (times power).", 0, 1000);
            GeyserPoison = Cfg.F("Plains.KingbrandStaff", "EruptPoison", 0f, "Poison damage of the eruption (times power).", 0, 1000);
            GlueDuration = Cfg.F("Plains.KingbrandStaff", "GlueDuration", 2.5f, "Seconds foes caught by the eruption are stuck in place.", 0, 20);
            // Unlike the normal glue, which stops foes, bosses get this share as a slow. At 1, a
            // boss is slowed fully.
            BossSlow = Cfg.F("Plains.KingbrandStaff", "BossGlueSlow", 0.5f, "Bosses are not stuck, only slowed by this share for the glue time.", 0, 1);
            PoolRadius = Cfg.F("Plains.KingbrandStaff", "PoolRadius", 3.5f, "Radius of the tar pool left behind (m).", 0.5f, 15);
            PoolDuration = Cfg.F("Plains.KingbrandStaff", "PoolDuration", 10f, "Seconds the tar pool stays.", 0, 60);
            // The top end is 0.95, not 1 as for BossSlow, so the pool's speed modifier goes no
            // lower than -0.95.
            PoolSlow = Cfg.F("Plains.KingbrandStaff", "PoolSlow", 0.4f, "Foes in the pool move this much slower.", 0, 0.95f);
            BurnDuration = Cfg.F("Plains.KingbrandStaff", "BurnDuration", 6f, "Seconds an ignited pool burns.", 0.5f, 60);
            BurnFire = Cfg.F("Plains.KingbrandStaff", "BurnFire", 12f, "Fire damage per tick to foes in a burning pool (times the caster's power).", 0, 500);
            BurnTick = Cfg.F("Plains.KingbrandStaff", "BurnTick", 0.5f, "Seconds between burn ticks.", 0.1f, 5);

            BrandEitr = Cfg.F("Plains.KingbrandStaff", "BrandEitr", 30f, "Eitr cost of Brand of the Fallen King.", 0, 200);
            BrandCooldown = Cfg.F("Plains.KingbrandStaff", "BrandGrimoireCooldown", 8f, "Seconds between Brand casts from the Grimoire.", 0, 120);
            BrandRange = Cfg.F("Plains.KingbrandStaff", "BrandRange", 30f, "How far away you can brand a foe (m).", 3, 80);
            // Measured in degrees off the aim line, from 2 to 90.
            BrandCone = Cfg.F("Plains.KingbrandStaff", "BrandCone", 20f, "How far off your aim a foe can be and still be picked (degrees).", 2, 90);
            BrandDuration = Cfg.F("Plains.KingbrandStaff", "BrandDuration", 12f, "Seconds a brand lasts.", 1, 120);
            FlareRadius = Cfg.F("Plains.KingbrandStaff", "FlareRadius", 5f, "Radius of the sun-flare when a branded foe dies (m).", 1, 20);
            // Power is taken at the moment of branding, not when the foe dies.
            FlareFire = Cfg.F("Plains.KingbrandStaff", "FlareFire", 60f, "Fire damage of the sun-flare (times the caster's power at the brand).", 0, 1000);
            FlareSpirit = Cfg.F("Plains.KingbrandStaff", "FlareSpirit", 20f, "Spirit damage of the sun-flare (times power).", 0, 1000);
            FlarePush = Cfg.F("Plains.KingbrandStaff", "FlarePush", 40f, "How hard the sun-flare pushes foes away.", 0, 500);
            BlindDuration = Cfg.F("Plains.KingbrandStaff", "BlindDuration", 3f, "Seconds foes hit by the sun-flare are blinded (lose their target, can't attack). Bosses are never blinded.", 0, 20);
            BlindSlow = Cfg.F("Plains.KingbrandStaff", "BlindSlow", 0.4f, "How much blinded foes are slowed (0.4 = 40% slower).", 0, 1);

            HoodArmor = Cfg.F("Plains.Sunscorched", "HoodArmor", 12f, "Armor of the hood.", 0, 200);
            RobeArmor = Cfg.F("Plains.Sunscorched", "RobeArmor", 18f, "Armor of the robe.", 0, 200);
            LeggingsArmor = Cfg.F("Plains.Sunscorched", "LeggingsArmor", 16f, "Armor of the leggings.", 0, 200);
            // At the default of 2, the hood gains 1 armor per upgrade.
            ArmorPerLevel = Cfg.F("Plains.Sunscorched", "ArmorPerLevel", 2f, "Armor per upgrade (half for the hood).", 0, 50);
            PieceEitrRegen = Cfg.F("Plains.Sunscorched", "PieceEitrRegen", 0.06f, "Eitr regen bonus of each piece (0.06 = +6%).", 0, 2);
            // The same value goes on each piece, and negative values slow the wearer.
            MovementModifier = Cfg.F("Plains.Sunscorched", "MovementModifier", 0f,
                "Movement speed modifier of each piece, like vanilla armor " +
                "(-0.05 = 5% slower; 0 = no penalty, as before 0.8.4).", -0.5f, 0.5f);
            SetEitrRegen = Cfg.F("Plains.Sunscorched", "SetEitrRegen", 0.15f, "Sunsworn: eitr regen bonus of the full set.", 0, 3);
            DaylightEitrRegen = Cfg.F("Plains.Sunscorched", "DaylightEitrRegen", 0.20f, "Sunsworn: extra eitr regen outdoors in daylight.", 0, 3);
            SquitoReduction = Cfg.F("Plains.Sunscorched", "DeathsquitoDamageReduction", 0.5f, "Sunsworn: deathsquito hits deal this much less (0.5 = half).", 0, 1);
            AuraVisible = Cfg.B("Plains.Sunscorched", "HeatShimmer", true,
                "Show the Sunsworn heat shimmer around the wearer.", false, true);

            TartHealth = Cfg.F("Plains.CloudberrySunTart", "Health", 25f, "Health from the tart.", 0, 200);
            TartStamina = Cfg.F("Plains.CloudberrySunTart", "Stamina", 15f, "Stamina from the tart.", 0, 200);
            TartEitr = Cfg.F("Plains.CloudberrySunTart", "Eitr", 75f, "Eitr from the tart.", 0, 300);
            // The default of 1800 s is 30 minutes, within 60 s to 2 hours.
            TartDuration = Cfg.F("Plains.CloudberrySunTart", "Duration", 1800f, "How long the tart lasts (seconds).", 60, 7200);
            TartRegen = Cfg.F("Plains.CloudberrySunTart", "HealthRegen", 3f, "Health regen per tick from the tart.", 0, 50);
            TartCraftAmount = Cfg.I("Plains.CloudberrySunTart", "CraftAmount", 2, "Tarts made per craft.", 1, 20);
            // The default is 10 minutes, and 0 is allowed.
            SunlitDuration = Cfg.F("Plains.CloudberrySunTart", "SunlitDuration", 600f, "Seconds of Sunlit after eating.", 0, 7200);
            SunlitEitrRegen = Cfg.F("Plains.CloudberrySunTart", "SunlitEitrRegen", 0.25f, "Sunlit: eitr regen bonus.", 0, 3);

            ShamanChance = Cfg.F("Plains.Sunglass", "ShamanDropChance", 0.5f, "Chance a fuling shaman drops Sunglass.", 0, 1);
            ShamanMin = Cfg.I("Plains.Sunglass", "ShamanDropMin", 1, "Fewest Sunglass a shaman drops.", 0, 50);
            ShamanMax = Cfg.I("Plains.Sunglass", "ShamanDropMax", 2, "Most Sunglass a shaman drops.", 0, 50);

            // Slot count of the tier 5 grimoire, from 1 to 8.
            Tier5Slots = Cfg.I("Grimoire.Tier5", "Slots", 3, "Spell slots of the Sunscribed Ledger.", 1, 8);
            Tier5EitrRegen = Cfg.F("Grimoire.Tier5", "EitrRegen", 0.25f, "Eitr regen bonus of the Sunscribed Ledger.", 0, 3);
            // With chance 0.2 and share 1, a 36-eitr Pitch Geyser gets its whole cost back on
            // about one cast in five.
            Tier5RefundChance = Cfg.F("Grimoire.Tier5", "RefundChance", 0.20f, "Chance that a spell's first hit gives its eitr back.", 0, 1);
            Tier5RefundShare = Cfg.F("Grimoire.Tier5", "RefundShare", 1f, "Share of the spell's eitr cost given back.", 0, 1);
        }
    }
}
