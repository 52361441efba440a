/*
 * Holds every tunable number and switch for the Meadows ring's spells, armor, food, boss drop,
 * first-tier book and visuals as static BepInEx ConfigEntry fields. Bind creates them all through
 * Cfg.F, Cfg.I and Cfg.B, each call passing a section, a key, a default and a description, and for
 * numbers a lowest and a highest value. The fields stay null until Bind has run, so reading .Value
 * before then throws a NullReferenceException. MeadowsSpells reads the eitr costs and Grimoire
 * cooldowns of both staff spells inside Cfg.Live callbacks.
 */
using BepInEx.Configuration;

namespace TelneNia.Biomes.Meadows;

/// <summary>Meadows-ring balance (0.8.0 retune: 0.5-0.7 were too hot for the tier).</summary>
internal static class MeadowsConfig
{
    /// <summary>Dawn Wand: Bramble Dart and its burst.</summary>
    public static ConfigEntry<float> DartEitr, DartSpeed, DartPierce, DartPiercePerLevel, DartFuse, DartRadius, DartSlash, DartBurstPierce;
    /// <summary>
    /// Bleed from the dart's burst. Going by their descriptions, the defaults of 4 s at 3 health
    /// per second take 12 health in all.
    /// </summary>
    public static ConfigEntry<float> BleedDuration, BleedPerTick;
    /// <summary>Stagcrown Staff: Hart's Bound (landing ring) and Hivecall (hive).</summary>
    public static ConfigEntry<float> HartsEitr, HartsCooldown, HartsRadius, HartsBlunt, HartsPush;
    /// <summary>Hart's Bound: the leap that precedes the ring (speed, lift) and the height payoff of a high leap (per metre fallen from its highest point: landing damage bonus and ring radius bonus, capped).</summary>
    public static ConfigEntry<float> HartsLeapForward, HartsLeapUp, HartsCarry;
    /// <summary>
    /// The height payoff, by the descriptions' own arithmetic: a 5 m fall gives 1 + 5 × 0.15 = 1.75
    /// times the landing damage and 1 + 5 × 0.04 = 1.2 times the ring radius. The caps of 3 and 1.5
    /// are reached at about 13.3 m and 12.5 m.
    /// </summary>
    public static ConfigEntry<float> HartsHeightDamage, HartsHeightDamageMax, HartsHeightRadius, HartsHeightRadiusMax;
    /// <summary>Hart's Bound cast in midair: how fast you dive straight down onto/towards the ground (0 = the ring goes off where you are, as before 0.8.55).</summary>
    public static ConfigEntry<float> HartsDive;
    /// <summary>
    /// Hivecall's hive: how long it lasts, how far it reaches, how often and how hard it stings,
    /// the speed and arc of the throw, and the hive's size.
    /// </summary>
    public static ConfigEntry<float> HiveEitr, HiveCooldown, HiveDuration, HiveRadius, HiveTick, HivePoison, HivePierce, HiveStagger, HiveThrowSpeed, HiveThrowLift, HiveScale;
    public static ConfigEntry<int> HiveMaxTargets;
    /// <summary>Herdward: Rootweave Work (armor, eitr, movement penalty, food)…</summary>
    public static ConfigEntry<float> HoodArmor, TunicArmor, LeggingsArmor, ArmorPerLevel;
    /// <summary>
    /// Both apply to each worn Herdward piece, so three pieces at the default 0.05 add +15% eitr
    /// regen before the set bonus.
    /// </summary>
    public static ConfigEntry<float> PieceEitrRegen, MovementModifier;
    /// <summary>…the Gentle Wilds set bonus…</summary>
    public static ConfigEntry<float> SetEitrRegen;
    /// <summary>…and its visuals.</summary>
    public static ConfigEntry<float> CalmRange;
    /// <summary>
    /// Another Gentle Wilds effect, like CalmRange. At the default 0.30, a casting wearer moves 30%
    /// faster than normal.
    /// </summary>
    public static ConfigEntry<float> CastMoveBonus;
    /// <summary>
    /// Honeyed Tea as a food. Its Warm Honey buff below lasts 600 s by default, half of the tea's
    /// 1200 s.
    /// </summary>
    public static ConfigEntry<float> TeaHealth, TeaStamina, TeaEitr, TeaDuration, TeaRegen;
    /// <summary>Warm Honey (the tea's own eitr-regen buff).</summary>
    public static ConfigEntry<float> HoneyDuration, HoneyEitrRegen;
    /// <summary>How many teas one craft makes (0.8.18: 2, the tea is a quickly-gone mug and an item wasted in hand).</summary>
    public static ConfigEntry<int> TeaCraftAmount;
    /// <summary>Eikthyr kills drop Dawnquartz (the Cauldron's tier-1 catalyst).</summary>
    public static ConfigEntry<int> EikthyrMin, EikthyrMax;
    /// <summary>The Hearthbound Primer (tier-1 book).</summary>
    public static ConfigEntry<float> Tier1EitrRegen;
    /// <summary>
    /// An int entry bounded from 1 to 4, so the primer always has at least one slot.
    /// </summary>
    public static ConfigEntry<int> Tier1Slots;
    /// <summary>The wands' idle light and the Herdward set's pollen motes (0.8.16, default on).</summary>
    public static ConfigEntry<bool> WeaponGlow, HerdwardAura;

    /// <summary>
    /// Must run once before any field here is read. Each line replaces its field with the entry Cfg
    /// returns for that section and key.
    /// </summary>
    public static void Bind()
    {
        // Section and key strings are what users see and edit in the config file. Renaming one
        // leaves any saved value stranded under the old key and falls back to the default.
        DartEitr = Cfg.F("Meadows.DawnfeatherWand", "BrambleDartEitr", 5f, "Eitr cost of Bramble Dart.", 0f, 200f);
        DartSpeed = Cfg.F("Meadows.DawnfeatherWand", "BrambleDartSpeed", 38f, "Flight speed of the thorn seed (m/s).", 5f, 120f);
        DartPierce = Cfg.F("Meadows.DawnfeatherWand", "BrambleDartPierce", 9f, "Pierce damage of the seed's hit (the wand's weapon damage).", 0f, 500f);
        DartPiercePerLevel = Cfg.F("Meadows.DawnfeatherWand", "BrambleDartPiercePerLevel", 3f, "Extra hit pierce damage per wand upgrade.", 0f, 200f);
        DartFuse = Cfg.F("Meadows.DawnfeatherWand", "SeedFuse", 1f, "Seconds the seed sticks before it bursts.", 0.1f, 10f);
        DartRadius = Cfg.F("Meadows.DawnfeatherWand", "BurstRadius", 2.5f, "Radius of the thorn burst (m).", 0.5f, 15f);
        DartSlash = Cfg.F("Meadows.DawnfeatherWand", "BurstSlash", 6f, "Slash damage of the burst (times skill/quality power).", 0f, 500f);
        DartBurstPierce = Cfg.F("Meadows.DawnfeatherWand", "BurstPierce", 4f, "Pierce damage of the burst (times power).", 0f, 500f);
        BleedDuration = Cfg.F("Meadows.DawnfeatherWand", "BleedDuration", 4f, "Seconds the burst's bleed lasts.", 0f, 60f);
        // The field is named for a tick, but its key and description speak of health per second.
        BleedPerTick = Cfg.F("Meadows.DawnfeatherWand", "BleedPerSecond", 3f, "Health lost per second while bleeding.", 0f, 200f);

        HartsEitr = Cfg.F("Meadows.StagcrownStaff", "HartsBoundEitr", 16f, "Eitr cost of Hart's Bound (primary).", 0f, 200f);
        // MeadowsSpells copies this value and HartsEitr into HartsBound through Cfg.Live.
        HartsCooldown = Cfg.F("Meadows.StagcrownStaff", "HartsBoundGrimoireCooldown", 6f, "Seconds between Hart's Bound casts from the Grimoire.", 0f, 120f);
        HartsRadius = Cfg.F("Meadows.StagcrownStaff", "HartsBoundRadius", 5f, "Radius of the landing ring (m).", 1f, 20f);
        // Per the description, the default gives 16 at the centre and 8 at the rim, before power
        // and the height bonus.
        HartsBlunt = Cfg.F("Meadows.StagcrownStaff", "HartsBoundBlunt", 16f, "Blunt damage of the landing ring at its centre (half at the rim; times power).", 0f, 500f);
        HartsPush = Cfg.F("Meadows.StagcrownStaff", "HartsBoundPush", 90f, "Knockback force of the ring.", 0f, 500f);
        HartsLeapForward = Cfg.F("Meadows.StagcrownStaff", "LeapForwardSpeed", 13f, "Forward speed of the leap (m/s).", 0f, 40f);
        HartsLeapUp = Cfg.F("Meadows.StagcrownStaff", "LeapLift", 9.5f, "Upward speed of the leap (m/s).", 0f, 40f);
        HartsCarry = Cfg.F("Meadows.StagcrownStaff", "LeapCarrySeconds", 0.6f,
            "Seconds after take-off during which the leap keeps its forward speed (so the ground and air drag don't eat "
            + "it). 0 = plain jump.", 0f, 3f);
        HartsHeightDamage = Cfg.F("Meadows.StagcrownStaff", "HeightDamagePerMeter", 0.15f,
            "Landing damage bonus per metre fallen from the highest point of the leap (0.15 = +15% per metre).",
            0f, 2f);
        // The lower bound of 1 keeps this cap from falling below the unscaled damage.
        HartsHeightDamageMax = Cfg.F("Meadows.StagcrownStaff", "HeightDamageMax", 3f,
            "Most the height can multiply the landing damage by.", 1f, 20f);
        HartsHeightRadius = Cfg.F("Meadows.StagcrownStaff", "HeightRadiusPerMeter", 0.04f,
            "Landing ring radius bonus per metre fallen (0.04 = +4% per metre).", 0f, 1f);
        // Like HeightDamageMax, this has a lower bound of 1. With the default 5 m ring, the
        // largest ring reaches 5 × 1.5 = 7.5 m.
        HartsHeightRadiusMax = Cfg.F("Meadows.StagcrownStaff", "HeightRadiusMax", 1.5f,
            "Most the height can multiply the ring radius by.", 1f, 5f);
        HartsDive = Cfg.F("Meadows.StagcrownStaff", "AirDiveSpeed", 22f,
            "Cast while already in the air: you dive straight down at this speed and the ring scales with the drop. "
            + "0 = the ring goes off where you are.", 0f, 60f);
        // Hivecall shares the StagcrownStaff section with Hart's Bound. Its eitr cost and cooldown
        // reach the spell through the second Cfg.Live in MeadowsSpells.
        HiveEitr = Cfg.F("Meadows.StagcrownStaff", "HivecallEitr", 18f, "Eitr cost of Hivecall (secondary).", 0f, 200f);
        HiveCooldown = Cfg.F("Meadows.StagcrownStaff", "HivecallGrimoireCooldown", 8f, "Seconds between Hivecall casts from the Grimoire.", 0f, 120f);
        HiveDuration = Cfg.F("Meadows.StagcrownStaff", "HiveDuration", 8f, "Seconds the flung hive stays angry after it lands.", 1f, 60f);
        HiveRadius = Cfg.F("Meadows.StagcrownStaff", "HiveRadius", 7f, "Its bees go for foes within this distance of the hive (m).", 1f, 30f);
        // 0.8.17: was 5 to keep hit counts trickle-small, which made one hive a weaker
        // wand than the Fireball, so it now stings up to 6 and the stings are a touch kinder.
        HiveMaxTargets = Cfg.I("Meadows.StagcrownStaff", "HiveMaxTargets", 6, "Most foes stung at once (the nearest ones).", 1, 30);
        // At the defaults, a foe stung for the whole 8 s takes 8 / 0.5 = 16 stings, each dealing 1
        // poison and 1 pierce before power, and up to six foes are stung at once.
        HiveTick = Cfg.F("Meadows.StagcrownStaff", "HiveStingInterval", 0.5f, "Seconds between stings on each foe.", 0.05f, 5f);
        HivePoison = Cfg.F("Meadows.StagcrownStaff", "HivePoisonPerSting", 1f, "Poison damage per sting (times power).", 0f, 200f);
        HivePierce = Cfg.F("Meadows.StagcrownStaff", "HivePiercePerSting", 1f, "Pierce damage per sting (times power).", 0f, 200f);
        HiveStagger = Cfg.F("Meadows.StagcrownStaff", "HiveStingStagger", 0.10f, "Stagger multiplier of each sting (0 = stings never stagger).", 0f, 5f);
        HiveThrowSpeed = Cfg.F("Meadows.StagcrownStaff", "HiveThrowSpeed", 16f, "Speed the hive is flung at (m/s).", 2f, 60f);
        HiveThrowLift = Cfg.F("Meadows.StagcrownStaff", "HiveThrowLift", 4f, "Extra upward speed of the throw, for an arc (m/s).", 0f, 30f);
        // This is the only float here passed synced: false. Size is a visual setting, like the two
        // Visuals switches at the end.
        HiveScale = Cfg.F("Meadows.StagcrownStaff", "HiveScale", 1f, "Size of the flung hive (1 = the vanilla hive).", 0.3f, 3f, synced: false);

        HoodArmor = Cfg.F("Meadows.Herdward", "HoodArmor", 2f, "Armor of the Herdward Hood.", 0f, 200f);
        TunicArmor = Cfg.F("Meadows.Herdward", "TunicArmor", 2f, "Armor of the Herdward Tunic.", 0f, 200f);
        LeggingsArmor = Cfg.F("Meadows.Herdward", "LeggingsArmor", 2f, "Armor of the Herdward Leggings.", 0f, 200f);
        // Per the description, the hood gets half. At the default 2, each upgrade adds 2 to the
        // tunic and leggings and 1 to the hood.
        ArmorPerLevel = Cfg.F("Meadows.Herdward", "ArmorPerLevel", 2f, "Armor per upgrade (the hood gets half).", 0f, 50f);
        PieceEitrRegen = Cfg.F("Meadows.Herdward", "EitrRegenPerPiece", 0.05f, "Eitr regen per piece (0.05 = +5%).", 0f, 2f);
        // 0.8.4: still 0 (the rings buff the wearer's own speed, set()); for an actual worn penalty.
        MovementModifier = Cfg.F("Meadows.Herdward", "MovementModifier", 0f, "Movement speed modifier of each piece, like vanilla armor (-0.05 = 5% slower; 0 = no penalty, as before 0.8.4).", -0.5f, 0.5f);
        SetEitrRegen = Cfg.F("Meadows.Herdward", "SetEitrRegenBonus", 0.15f, "Gentle Wilds set bonus eitr regen (0.15 = +15%).", 0f, 5f);
        CalmRange = Cfg.F("Meadows.Herdward", "CalmRange", 6f, "Gentle Wilds: meadow animals don't notice you beyond this distance (m).", 0f, 50f);
        CastMoveBonus = Cfg.F("Meadows.Herdward", "CastMoveBonus", 0.30f, "Gentle Wilds: extra movement speed while casting (fraction of normal).", 0f, 1f);
        TeaHealth = Cfg.F("Meadows.HoneyedTea", "Health", 8f, "Health from the tea.", 0f, 200f);
        TeaStamina = Cfg.F("Meadows.HoneyedTea", "Stamina", 10f, "Stamina from the tea.", 0f, 200f);
        TeaEitr = Cfg.F("Meadows.HoneyedTea", "Eitr", 30f, "Eitr from the tea.", 0f, 300f);
        // Bounded from 60 to 7200 s, so the food lasts at least a minute, while Warm Honey's own
        // duration may be 0.
        TeaDuration = Cfg.F("Meadows.HoneyedTea", "Duration", 1200f, "How long the food lasts (s).", 60f, 7200f);
        TeaRegen = Cfg.F("Meadows.HoneyedTea", "HealthRegen", 1f, "Health regen per tick while the food lasts.", 0f, 20f);
        HoneyDuration = Cfg.F("Meadows.HoneyedTea", "WarmHoneyDuration", 600f, "Seconds of the Warm Honey buff.", 0f, 7200f);
        HoneyEitrRegen = Cfg.F("Meadows.HoneyedTea", "WarmHoneyEitrRegen", 0.20f, "Warm Honey eitr regen (0.2 = +20%).", 0f, 5f);
        // An int entry with a lower bound of 1, so each craft yields at least one tea.
        TeaCraftAmount = Cfg.I("Meadows.HoneyedTea", "CraftAmount", 2, "Teas made per craft.", 1, 20);

        // Min and max are bound separately, each from 0 to 100.
        EikthyrMin = Cfg.I("Resources", "EikthyrDawnquartzMin", 5, "Fewest Dawnquartz Eikthyr drops.", 0, 100);
        EikthyrMax = Cfg.I("Resources", "EikthyrDawnquartzMax", 7, "Most Dawnquartz Eikthyr drops.", 0, 100);
        // The first-tier book's passive eitr regen and its spell slot count, under the Grimoire
        // section.
        Tier1EitrRegen = Cfg.F("Grimoire", "Tier1EitrRegen", 0.10f, "Hearthbound Primer eitr regen (0.10 = +10%).", 0f, 5f);
        Tier1Slots = Cfg.I("Grimoire", "Tier1Slots", 1, "Spell slots of the Hearthbound Primer.", 1, 4);

        // Both Visuals switches default to on and are passed synced: false, like HiveScale.
        WeaponGlow = Cfg.B("Visuals", "WeaponIdleGlow", true, "Wands and staffs glow softly at the tip (light and idle effect).", synced: false);
        HerdwardAura = Cfg.B("Visuals", "HerdwardSetAura", true, "Pollen motes round you while the full Herdward set is worn.", synced: false);
    }
}
