/*
 * Declares the BepInEx config entries for the Black Forest wand, staff, armour, broth, troll
 * drops, tier-2 grimoire and Gravewarden visuals. Bind creates them through the Cfg helpers, each
 * call giving a section, key, default, description and min/max bounds. Every field is null until
 * Bind runs, so Bind must come before any code reads an entry's Value. Other files read these
 * entries, and the Cfg.Live callback in BlackForestSpells.Register copies several of them onto
 * spells and status effects.
 */
using BepInEx.Configuration;

namespace TelneNia.Biomes.BlackForest
{
    internal static class BlackForestConfig
    {
        /// <summary>
        /// Tuning for the large homing projectile. Speeds are in m/s, turn rates in radians per
        /// second, lifetimes in seconds, and the acquire cone is a half-angle in degrees.
        /// </summary>
        public static ConfigEntry<float> SeekerEitr, SeekerCooldown, SeekerSpeed, SeekerTurn, SeekerTerminal,
            SeekerLife, SeekerAcquireRange, SeekerAcquireCone, SeekerBlunt;
        /// <summary>
        /// Tuning for the small wisps the seeker splits into. WispRange is the search radius for
        /// further foes.
        /// </summary>
        public static ConfigEntry<float> WispSpeed, WispTurn, WispLife, WispRange, WispBlunt;
        /// <summary>
        /// An int entry, so the split count stays a whole number between 0 and 8.
        /// </summary>
        public static ConfigEntry<int> WispCount;

        /// <summary>
        /// Amber Entomb settings: glob flight, shell duration, shatter bonus damage, and the slow
        /// given instead of the shell.
        /// </summary>
        public static ConfigEntry<float> EntombEitr, EntombCooldown, GlobSpeed, GlobGravity, GlobBlunt,
            EntombDuration, ShatterBlunt, ShatterPierce, SlowDuration, SlowAmount;
        /// <summary>
        /// Barrow Lantern settings. Radius is in metres and tick in seconds, and spirit damage and
        /// heal are applied per undead per tick.
        /// </summary>
        public static ConfigEntry<float> LanternEitr, LanternCooldown, LanternDuration, LanternRadius,
            LanternSpirit, LanternHeal, LanternTick;

        /// <summary>
        /// Barrowgrove armour values and per-piece bonuses. SetEitrRegen and UndeadBonus are bound
        /// under the Gravewarden section.
        /// </summary>
        public static ConfigEntry<float> HoodArmor, TunicArmor, LeggingsArmor, ArmorPerLevel, PieceEitrRegen,
            MovementModifier, SetEitrRegen, UndeadBonus;

        /// <summary>
        /// Food stats for the broth, plus the Wisp Sight buff it grants.
        /// </summary>
        public static ConfigEntry<float> BrothHealth, BrothStamina, BrothEitr, BrothDuration, BrothRegen,
            SightDuration, SightEitrRegen, SightElemental;
        public static ConfigEntry<int> BrothCraftAmount;

        /// <summary>
        /// A drop chance from 0 to 1.
        /// </summary>
        public static ConfigEntry<float> TrollChance;
        /// <summary>
        /// Each bound is clamped on its own to 0..50. Nothing here stops Min from exceeding Max.
        /// </summary>
        public static ConfigEntry<int> TrollMin, TrollMax;

        /// <summary>
        /// Fractional regen and a free-cast delay in seconds for the Barkbound Folio.
        /// </summary>
        public static ConfigEntry<float> Tier2EitrRegen, Tier2FreeCast;
        public static ConfigEntry<int> Tier2Slots;

        /// <summary>
        /// Visual toggles, bound with Cfg.B.
        /// </summary>
        public static ConfigEntry<bool> AuraBurst, SteadyLight;
        public static ConfigEntry<float> LightIntensity, LightRange;

        /// <summary>
        /// Creates every entry in turn. Keys within a section must stay unique, because each key
        /// names a stored setting.
        /// </summary>
        public static void Bind()
        {
            // Cost is in eitr. Bound 0..200, default 8, which replaces the 9 set in the
            // WispSeekerSpell constructor once the Live callback runs.
            SeekerEitr = Cfg.F(BlackForestSections.WispwoodWand, "WispSeekerEitr", 8f, "Eitr cost of Wisp Seeker.", 0, 200);
            SeekerCooldown = Cfg.F(BlackForestSections.WispwoodWand, "WispSeekerGrimoireCooldown", 2.5f, "Seconds between Wisp Seeker casts from the Grimoire.", 0, 120);
            SeekerSpeed = Cfg.F(BlackForestSections.WispwoodWand, "SeekerSpeed", 10f, "Flight speed of the big seeker (m/s).", 1, 60);
            SeekerTurn = Cfg.F(BlackForestSections.WispwoodWand, "SeekerTurnRate", 2.5f, "Base turn rate of the big seeker (radians per second, far from its target).", 0, 30);
            // According to its description, the added turn rate is this value divided by distance.
            // With defaults, at 2 m that adds 30 / 2 = 15 rad/s to the base 2.5, giving 17.5
            // rad/s.
            SeekerTerminal = Cfg.F(BlackForestSections.WispwoodWand, "TerminalHoming", 30f, "Extra turning near the target (added turn rate = this / distance in m). Higher = can't miss up close.", 0, 200);
            SeekerLife = Cfg.F(BlackForestSections.WispwoodWand, "SeekerLifetime", 5f, "Seconds before the big seeker fizzles.", 0.5f, 30);
            SeekerAcquireRange = Cfg.F(BlackForestSections.WispwoodWand, "AcquireRange", 30f, "How far the seeker looks for a target when cast (m).", 1, 100);
            // The bound of 1..180 means the largest setting covers the whole sphere around the
            // aim.
            SeekerAcquireCone = Cfg.F(BlackForestSections.WispwoodWand, "AcquireCone", 40f, "Half-angle of the forward cone it prefers targets in (degrees).", 1, 180);
            // Damage values are described as multiplied by skill/quality power.
            SeekerBlunt = Cfg.F(BlackForestSections.WispwoodWand, "SeekerBlunt", 22f, "Blunt damage of the big seeker's hit (times skill/quality power).", 0, 500);
            // The description gives 0 as the lower bound, which means no split wisps.
            WispCount = Cfg.I(BlackForestSections.WispwoodWand, "WispCount", 3, "Small wisps the seeker splits into on a hit.", 0, 8);
            WispSpeed = Cfg.F(BlackForestSections.WispwoodWand, "WispSpeed", 14f, "Flight speed of the small wisps (m/s).", 1, 60);
            WispTurn = Cfg.F(BlackForestSections.WispwoodWand, "WispTurnRate", 4f, "Base turn rate of the small wisps (radians per second).", 0, 30);
            WispLife = Cfg.F(BlackForestSections.WispwoodWand, "WispLifetime", 3f, "Seconds before a small wisp fizzles.", 0.5f, 20);
            WispRange = Cfg.F(BlackForestSections.WispwoodWand, "WispSeekRange", 12f, "How far the split looks for other foes (m).", 1, 50);
            WispBlunt = Cfg.F(BlackForestSections.WispwoodWand, "WispBlunt", 10f, "Blunt damage of each small wisp (times power).", 0, 500);

            EntombEitr = Cfg.F(BlackForestSections.AmbersapStaff, "AmberEntombEitr", 20f, "Eitr cost of Amber Entomb (primary).", 0, 200);
            EntombCooldown = Cfg.F(BlackForestSections.AmbersapStaff, "AmberEntombGrimoireCooldown", 8f, "Seconds between Amber Entomb casts from the Grimoire.", 0, 120);
            GlobSpeed = Cfg.F(BlackForestSections.AmbersapStaff, "GlobSpeed", 20f, "Throw speed of the sap glob (m/s).", 1, 80);
            // Acceleration in m/s², where 0 gives a straight flight.
            GlobGravity = Cfg.F(BlackForestSections.AmbersapStaff, "GlobGravity", 14f, "How fast the glob drops (m/s²).", 0, 50);
            GlobBlunt = Cfg.F(BlackForestSections.AmbersapStaff, "GlobBlunt", 10f, "Blunt damage of the glob's hit (times power).", 0, 500);
            // Shell duration in seconds, bounded 0.5..30.
            EntombDuration = Cfg.F(BlackForestSections.AmbersapStaff, "EntombDuration", 4f, "Seconds a foe stays sealed in amber.", 0.5f, 30);
            ShatterBlunt = Cfg.F(BlackForestSections.AmbersapStaff, "ShatterBlunt", 22f, "Bonus blunt damage when the amber is shattered (times power).", 0, 1000);
            ShatterPierce = Cfg.F(BlackForestSections.AmbersapStaff, "ShatterPierce", 8f, "Bonus pierce damage when the amber is shattered (times power).", 0, 1000);
            SlowDuration = Cfg.F(BlackForestSections.AmbersapStaff, "BossSlowDuration", 6f, "Seconds of the heavy slow bosses and players get instead.", 0.5f, 30);
            // Negated into the slow's m_speedModifier in BlackForestSpells, so the default 0.6
            // becomes -0.6.
            SlowAmount = Cfg.F(BlackForestSections.AmbersapStaff, "BossSlowAmount", 0.6f, "How much the slow cuts movement speed (0.6 = 60% slower).", 0, 1);
            LanternEitr = Cfg.F(BlackForestSections.AmbersapStaff, "BarrowLanternEitr", 25f, "Eitr cost of Barrow Lantern (secondary).", 0, 200);
            // This cooldown allows up to 300 s, while the other cooldowns stop at 120.
            LanternCooldown = Cfg.F(BlackForestSections.AmbersapStaff, "BarrowLanternGrimoireCooldown", 20f, "Seconds between Barrow Lantern casts from the Grimoire.", 0, 300);
            LanternDuration = Cfg.F(BlackForestSections.AmbersapStaff, "LanternDuration", 15f, "Seconds the lantern burns.", 1, 300);
            LanternRadius = Cfg.F(BlackForestSections.AmbersapStaff, "LanternRadius", 7f, "Radius the lantern drains undead in (m).", 1, 30);
            LanternSpirit = Cfg.F(BlackForestSections.AmbersapStaff, "LanternSpirit", 4f, "Spirit damage to each undead per tick (times power).", 0, 500);
            // Healing scales with the number of undead drained: three undead at the default 1.5
            // give 4.5 per tick before power.
            LanternHeal = Cfg.F(BlackForestSections.AmbersapStaff, "LanternHealPerUndead", 1.5f, "Health you get back per drained undead per tick (times power).", 0, 100);
            LanternTick = Cfg.F(BlackForestSections.AmbersapStaff, "LanternTick", 1f, "Seconds between drain ticks.", 0.1f, 10);

            HoodArmor = Cfg.F(BlackForestSections.Barrowgrove, "HoodArmor", 3f, "Armor of the Barrowgrove Hood.", 0, 200);
            TunicArmor = Cfg.F(BlackForestSections.Barrowgrove, "TunicArmor", 4f, "Armor of the Barrowgrove Tunic.", 0, 200);
            LeggingsArmor = Cfg.F(BlackForestSections.Barrowgrove, "LeggingsArmor", 4f, "Armor of the Barrowgrove Leggings.", 0, 200);
            // The description says the hood receives half of this per upgrade.
            ArmorPerLevel = Cfg.F(BlackForestSections.Barrowgrove, "ArmorPerLevel", 2f, "Armor per upgrade (the hood gets half).", 0, 50);
            // Written as a fraction: 0.07 means +7% per piece.
            PieceEitrRegen = Cfg.F(BlackForestSections.Barrowgrove, "EitrRegenPerPiece", 0.07f, "Eitr regen per piece (0.07 = +7%).", 0, 2);
            // The only entry with negative bounds, -0.5..0.5. Negative values slow the wearer.
            MovementModifier = Cfg.F(BlackForestSections.Barrowgrove, "MovementModifier", 0f, "Movement speed modifier of each piece, like vanilla armor (-0.05 = 5% slower; 0 = no penalty, as before 0.8.4).", -0.5f, 0.5f);
            SetEitrRegen = Cfg.F(BlackForestSections.Gravewarden, "SetEitrRegenBonus", 0.15f, "Gravewarden set bonus eitr regen (0.15 = +15%).", 0, 5);
            UndeadBonus = Cfg.F(BlackForestSections.Gravewarden, "UndeadDamageBonus", 0.25f, "Extra damage to undead while wearing the full set (0.25 = +25%).", 0, 5);

            BrothHealth = Cfg.F(BlackForestSections.WispEyeBroth, "Health", 10f, "Health from the broth.", 0, 200);
            BrothStamina = Cfg.F(BlackForestSections.WispEyeBroth, "Stamina", 12f, "Stamina from the broth.", 0, 200);
            BrothEitr = Cfg.F(BlackForestSections.WispEyeBroth, "Eitr", 40f, "Eitr from the broth.", 0, 300);
            // Duration in seconds, bounded 60..7200. The default 1500 is 25 minutes.
            BrothDuration = Cfg.F(BlackForestSections.WispEyeBroth, "Duration", 1500f, "How long the food lasts (s).", 60, 7200);
            BrothRegen = Cfg.F(BlackForestSections.WispEyeBroth, "HealthRegen", 1f, "Health regen per tick while the food lasts.", 0, 20);
            SightDuration = Cfg.F(BlackForestSections.WispEyeBroth, "WispSightDuration", 600f, "Seconds of the Wisp Sight buff.", 0, 7200);
            SightEitrRegen = Cfg.F(BlackForestSections.WispEyeBroth, "WispSightEitrRegen", 0.15f, "Wisp Sight eitr regen (0.15 = +15%).", 0, 5);
            SightElemental = Cfg.F(BlackForestSections.WispEyeBroth, "WispSightElementalLevels", 5f, "Elemental Magic skill levels Wisp Sight adds.", 0, 50);
            // The lower bound of 1 keeps a craft from yielding nothing.
            BrothCraftAmount = Cfg.I(BlackForestSections.WispEyeBroth, "CraftAmount", 2, "Bowls made per craft.", 1, 20);

            // The Resources section is written as a literal rather than a BlackForestSections
            // constant.
            TrollChance = Cfg.F("Resources", "TrollAmberChance", 0.33f, "Chance a troll drops Amber (0.33 = 33%).", 0, 1);
            TrollMin = Cfg.I("Resources", "TrollAmberMin", 1, "Fewest Amber a troll drops.", 0, 50);
            TrollMax = Cfg.I("Resources", "TrollAmberMax", 2, "Most Amber a troll drops.", 0, 50);

            // The Grimoire section is likewise a literal.
            Tier2EitrRegen = Cfg.F("Grimoire", "Tier2EitrRegen", 0.15f, "Barkbound Folio eitr regen (0.15 = +15%).", 0, 5);
            Tier2Slots = Cfg.I("Grimoire", "Tier2Slots", 1, "Spell slots of the Barkbound Folio.", 1, 4);
            // A delay of 0 turns the free cast off.
            Tier2FreeCast = Cfg.F("Grimoire", "Tier2FreeCastDelay", 10f, "Barkbound Folio: seconds out of combat before your next spell is free (0 = off).", 0, 120);

            // For the bool helper, the last two arguments fill the bound positions with false and
            // true.
            AuraBurst = Cfg.B(Visuals.Main, "GravewardenAuraBurst", true, "The 2 s wisp burst when the Gravewarden set bonus starts.", false, true);
            SteadyLight = Cfg.B(Visuals.Main, "GravewardenLight", true, "The steady dim wisp light while the Gravewarden set is worn.", false, true);
            // Float entries under Visuals pass two extra arguments after their bounds, unlike the
            // gameplay entries.
            LightIntensity = Cfg.F(Visuals.Main, "GravewardenLightIntensity", 0.6f, "Brightness of the Gravewarden light.", 0, 3, false, true);
            LightRange = Cfg.F(Visuals.Main, "GravewardenLightRange", 4f, "Reach of the Gravewarden light (m).", 0.5f, 20, false, true);
        }
    }
}
