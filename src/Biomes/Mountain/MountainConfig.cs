/*
 * Holds tunable values for the mountain content as static ConfigEntry handles: the Wolfcall Wand
 * and Golemheart Staff spells, the Peakhowl armor, its Packbound set bonus, Skyfrost Chowder,
 * Skyfrost Shard drops, the Frostclasp Tome and one visual toggle. Bind creates the entries
 * through the Cfg helpers. Numeric entries get a section, a key, a default, a description and a
 * lower and upper bound. The fields stay null until Bind runs, so reading .Value earlier throws a
 * NullReferenceException. That includes the Cfg.Live callbacks in MountainSpells, so Bind has to
 * come before them.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    internal static class MountainConfig
    {
        // Wolfcall Wand.
        public static ConfigEntry<float> HowlEitr, HowlCooldown, HowlSpeed, HowlRange, HowlBiteRadius;
        /// <summary>
        /// These bite values apply to each bite. Their descriptions say they are scaled by the
        /// caster's power, which SpiritHowlSpell hands to the wolf as ctx.Power.
        /// </summary>
        public static ConfigEntry<float> HowlSlash, HowlPierce, HowlPush, HowlStagger;
        /// <summary>
        /// Bound with Cfg.I to a range of 1 to 20, so a bite count of zero cannot be configured.
        /// </summary>
        public static ConfigEntry<int> HowlBites;
        public static ConfigEntry<bool> WolfVanillaLook, WolfVanillaSounds, WolfLunge, WolfSpiritMist;
        public static ConfigEntry<float> WolfOpacity, WolfRunAnimSpeed;
        // Golemheart Staff.
        public static ConfigEntry<float> WallEitr, WallCooldown, WallDistance, WallWidth, WallHeight, WallDuration;
        /// <summary>
        /// ShatterCone and GaleCone are half-angles, so 180 degrees reaches all the way around the
        /// wall or caster. The default of 70 gives a 140-degree spray.
        /// </summary>
        public static ConfigEntry<float> ShatterRange, ShatterCone, ShatterPierce, ShatterBlunt, ShatterPush;
        public static ConfigEntry<float> GaleEitr, GaleCooldown, GaleBack, GaleUp, GaleRange, GaleCone, GalePush, GaleBlunt, GaleStagger, GaleNoFall;
        /// <summary>
        /// Declared last in the staff group but bound first in Bind; declaration order and bind
        /// order are independent.
        /// </summary>
        public static ConfigEntry<float> StaffBlunt;
        // Peakhowl.
        public static ConfigEntry<float> HoodArmor, TunicArmor, LeggingsArmor, ArmorPerLevel, PieceEitrRegen;
        /// <summary>
        /// Bound between -0.5 and 0.5 with a default of 0, so by default the armor has no speed
        /// effect.
        /// </summary>
        public static ConfigEntry<float> MovementModifier;
        // Packbound.
        public static ConfigEntry<float> SetEitrRegen;
        /// <summary>
        /// A switch between two frost resistance levels rather than a number.
        /// </summary>
        public static ConfigEntry<bool> FrostVeryResistant;
        public static ConfigEntry<float> FullHealthShare, FullHealthBonus, EmpowerWindow;
        /// <summary>
        /// Despite the Howl prefix, these four belong to the Packbound kill howl, not to the wand's
        /// Spirit Howl, whose fields are declared at the top.
        /// </summary>
        public static ConfigEntry<float> HowlRadius, HowlSpeedBonus, HowlDuration, KillHowlCooldown;
        // Skyfrost Chowder and the Skywarmth it makes.
        public static ConfigEntry<float> ChowderHealth, ChowderStamina, ChowderEitr, ChowderDuration, ChowderRegen;
        public static ConfigEntry<float> WarmthDuration, WarmthEitrRegen, WarmthStaminaRegen;
        public static ConfigEntry<int> ChowderCraftAmount;
        /// <summary>
        /// Drop chances are shares from 0 to 1, so 0.5 means half of the drops succeed.
        /// </summary>
        public static ConfigEntry<float> GolemChance, VeinChance, ObsidianChance;
        /// <summary>
        /// Each Min and Max is a separate entry clamped to 0–50 on its own, so Bind does not tie
        /// one to the other.
        /// </summary>
        public static ConfigEntry<int> GolemMin, GolemMax, VeinMin, VeinMax, ObsidianMin, ObsidianMax;
        // Frostclasp Tome (mountain grimoire).
        public static ConfigEntry<float> Tier4EitrRegen;
        /// <summary>
        /// Bound with Cfg.I from 1 to 4, so the tome always has at least one slot and at most four.
        /// </summary>
        public static ConfigEntry<int> Tier4Slots;
        public static ConfigEntry<bool> Tier4NoCastSlow;
        // Look.
        public static ConfigEntry<bool> AuraVisible;

        /// <summary>
        /// Every statement has the same shape: section constant, key, default, description, then
        /// bounds or flags. No entry reads another, so the order of the statements does not matter.
        /// </summary>
        public static void Bind()
        {
            // Section and key strings together name a setting in the BepInEx config file. Renaming
            // either one leaves values that players already saved under the old name behind. The
            // last three sections have no "Mountain." prefix.
            const string wand = "Mountain.WolfcallWand", staff = "Mountain.GolemheartStaff", set = "Mountain.Peakhowl",
                bonus = "Mountain.Packbound", chowder = "Mountain.SkyfrostChowder", resources = "Resources", grimoire = "Grimoire", view = "Visuals";

            // The defaults 12 and 2.5 match what SpiritHowlSpell's constructor sets, so the spell
            // costs the same before and after MountainSpells copies these values in.
            HowlEitr = Cfg.F(wand, "SpiritHowlEitr", 12f, "Eitr cost of Spirit Howl.", 0, 200);
            // Despite its name, this cooldown applies only to casts from the Grimoire.
            HowlCooldown = Cfg.F(wand, "SpiritHowlGrimoireCooldown", 2.5f, "Seconds between Spirit Howl casts from the Grimoire.", 0f, 120f);
            HowlSpeed = Cfg.F(wand, "WolfSpeed", 16f, "How fast the spirit wolf runs (m/s).", 2f, 60f);
            HowlRange = Cfg.F(wand, "WolfRange", 18f, "How far the wolf runs before it fades (m).", 2f, 80f);
            HowlBiteRadius = Cfg.F(wand, "BiteRadius", 1.6f, "How close a foe must be to the wolf's path to be bitten (m).", 0.3f, 10f);
            HowlBites = Cfg.I(wand, "MaxBites", 3, "Foes the wolf bites before it fades.", 1, 20);
            // The int bounds 0 and 500 convert implicitly to the float parameters, as in most
            // entries here.
            HowlSlash = Cfg.F(wand, "BiteSlash", 30f, "Slash damage of each bite (times skill/quality power).", 0, 500);
            HowlPierce = Cfg.F(wand, "BitePierce", 12f, "Pierce damage of each bite (times power).", 0, 500);
            HowlPush = Cfg.F(wand, "BitePush", 30f, "How hard a bite knocks the foe along the wolf's run.", 0, 500);
            HowlStagger = Cfg.F(wand, "BiteStagger", 3f, "Stagger multiplier of a bite (higher staggers sooner).", 0f, 20f);
            WolfVanillaLook = Cfg.B(wand, "VanillaWolfLook", true, "The spirit wolf is the game's own wolf, see-through and silver-blue, playing its real run animation. " +
                                                                  "Off = the earlier procedural spirit wolf.", false);
            WolfVanillaSounds = Cfg.B(wand, "VanillaWolfSounds", true, "Spirit Howl uses the game's own wolf sounds (growl on cast, snarl on each bite, howl as it fades). " +
                                                                       "Off = the mod's own howl sounds.", false);
            // This entry and the next are bound with synced off, unlike most others here.
            WolfOpacity = Cfg.F(wand, "WolfOpacity", 0.55f, "How solid the spirit wolf looks (0 = invisible, 1 = solid colour).", 0f, 1f, synced: false);
            WolfRunAnimSpeed = Cfg.F(wand, "WolfRunAnimationSpeed", 1f, "Extra speed of the run animation (the legs are already matched to WolfSpeed, within 0.8x to 1.8x).",
                0.25f, 3f, synced: false);
            WolfLunge = Cfg.B(wand, "WolfBiteLunge", true, "The wolf plays its own bite animation on each foe it bites.", false);
            WolfSpiritMist = Cfg.B(wand, "WolfSpiritMist", true, "Keep the spirit mist and trail around the wolf.", false);
            // A single value used twice: for the tooltip and as the base of the shatter damage.
            StaffBlunt = Cfg.F(staff, "StaffBlunt", 20f, "The staff's own blunt damage (tooltip and the shatter's base).", 0, 500);
            WallEitr = Cfg.F(staff, "CrystalBastionEitr", 32f, "Eitr cost of Crystal Bastion (primary).", 0, 200);
            WallCooldown = Cfg.F(staff, "CrystalBastionGrimoireCooldown", 10f, "Seconds between Crystal Bastion casts from the Grimoire.", 0f, 120f);
            WallDistance = Cfg.F(staff, "WallDistance", 3f, "How far in front of you the wall rises (m).", 1f, 15f);
            WallWidth = Cfg.F(staff, "WallWidth", 4f, "Width of the wall (m). The crystal look scales with it.", 1f, 16f);
            WallHeight = Cfg.F(staff, "WallHeight", 2.2f, "Height of the wall's blocking box (m).", 0.5f, 6f);
            // The range is 0.5 to 60 seconds, so the wall cannot be made permanent from the
            // config.
            WallDuration = Cfg.F(staff, "WallDuration", 5f, "Seconds the wall stands before it shatters.", 0.5f, 60f);
            ShatterRange = Cfg.F(staff, "ShatterRange", 6f, "How far the shards fly from the wall (m).", 0.5f, 30f);
            // The default half-angle of 70 degrees spans 140 degrees in total in front of the
            // wall.
            ShatterCone = Cfg.F(staff, "ShatterCone", 70f, "Half-angle of the shard spray, seen from the wall (degrees).", 5, 180);
            ShatterPierce = Cfg.F(staff, "ShatterPierce", 50f, "Pierce damage of the shards to each foe in front (times power).", 0, 500);
            ShatterBlunt = Cfg.F(staff, "ShatterBlunt", 15f, "Blunt damage of the shards (times power).", 0, 500);
            ShatterPush = Cfg.F(staff, "ShatterPush", 60f, "How hard the shards push foes away from the wall.", 0, 500);

            GaleEitr = Cfg.F(staff, "GaleStepEitr", 20f, "Eitr cost of Gale Step (secondary).", 0, 200);
            GaleCooldown = Cfg.F(staff, "GaleStepGrimoireCooldown", 6f, "Seconds between Gale Step casts from the Grimoire.", 0f, 120f);
            // MountainSpells copies this into the SE_GaleStep status effect's m_ttl, so it sets
            // that effect's lifetime. Per its description, landing ends it sooner.
            GaleNoFall = Cfg.F(staff, "NoFallDamageSeconds", 2.5f, "Gale Step: most seconds you take no fall damage after the throw (it ends early when you land).", 0, 10);
            GaleBack = Cfg.F(staff, "ThrowBack", 9f, "How fast the gust throws you backward (m/s).", 0f, 30f);
            GaleUp = Cfg.F(staff, "ThrowUp", 4f, "Upward speed of the throw (m/s).", 0f, 30f);
            GaleRange = Cfg.F(staff, "GustRange", 7f, "How far in front of you the gust reaches (m).", 1f, 30f);
            // A half-angle of 60 degrees covers a 120-degree wedge ahead of the caster.
            GaleCone = Cfg.F(staff, "GustCone", 60f, "Half-angle of the gust (degrees).", 5, 180);
            GalePush = Cfg.F(staff, "GustPush", 140f, "How hard the gust throws foes away.", 0, 600);
            GaleBlunt = Cfg.F(staff, "GustBlunt", 6f, "Blunt damage of the gust (times power).", 0, 500);
            GaleStagger = Cfg.F(staff, "GustStagger", 3f, "Stagger multiplier of the gust.", 0f, 20f);

            HoodArmor = Cfg.F(set, "HoodArmor", 12f, "Armor of the Peakhowl Hood.", 0, 200);
            TunicArmor = Cfg.F(set, "TunicArmor", 14f, "Armor of the Peakhowl Mantle.", 0, 200);
            LeggingsArmor = Cfg.F(set, "LeggingsArmor", 14f, "Armor of the Peakhowl Leggings.", 0, 200);
            // Per the description, the hood gets half, so the default of 2 gives the hood 1 armor
            // per upgrade.
            ArmorPerLevel = Cfg.F(set, "ArmorPerLevel", 2f, "Armor per upgrade (the hood gets half).", 0, 50);
            // Expressed as a fraction: 0.11 reads as +11%, and the bounds 0 to 2 allow at most
            // +200% per piece.
            PieceEitrRegen = Cfg.F(set, "EitrRegenPerPiece", 0.11f, "Eitr regen per piece (0.11 = +11%).", 0, 2);
            MovementModifier = Cfg.F(set, "MovementModifier", 0f, "Movement speed modifier of each piece, like vanilla armor (-0.05 = 5% slower; 0 = no penalty, as before 0.8.4).", -0.5f, 0.5f);

            SetEitrRegen = Cfg.F(bonus, "SetEitrRegenBonus", 0.2f, "Packbound set bonus eitr regen (0.2 = +20%).", 0, 5);
            FrostVeryResistant = Cfg.B(bonus, "FrostVeryResistant", false, "Frost resistance of the set bonus: false = resistant, true = very resistant.");
            // Example: with 150 max health and the default 0.95, any health at or above 142.5
            // counts as full.
            FullHealthShare = Cfg.F(bonus, "FullHealthShare", 0.95f, "You count as at full health at or above this share of your max health (0.95 = 95%).", 0, 1);
            FullHealthBonus = Cfg.F(bonus, "FullHealthSpellBonus", 0.2f, "Extra damage of spells cast at full health (0.2 = +20%).", 0, 5);
            // The minimum of 0.5 seconds keeps the window from being configured to zero.
            EmpowerWindow = Cfg.F(bonus, "EmpoweredWindow", 6f, "Seconds after a full-health cast in which that spell's hits get the bonus (covers walls that shatter later).",
                0.5f, 60f);
            HowlRadius = Cfg.F(bonus, "KillHowlRadius", 8f, "Radius of the kill howl: you and other players in it get the speed buff (m).", 1f, 50f);
            HowlSpeedBonus = Cfg.F(bonus, "KillHowlSpeed", 0.15f, "Movement speed of the kill howl buff (0.15 = +15%).", 0, 2);
            HowlDuration = Cfg.F(bonus, "KillHowlDuration", 8f, "Seconds the kill howl buff lasts.", 0f, 120f);
            // A value of 0 allows every kill to howl.
            KillHowlCooldown = Cfg.F(bonus, "KillHowlCooldown", 10f, "Seconds before your next kill can howl again.", 0f, 300f);

            ChowderHealth = Cfg.F(chowder, "Health", 20f, "Health from the chowder.", 0, 200);
            ChowderStamina = Cfg.F(chowder, "Stamina", 15f, "Stamina from the chowder.", 0, 200);
            ChowderEitr = Cfg.F(chowder, "Eitr", 65f, "Eitr from the chowder.", 0, 300);
            // The default 1800 s is 30 minutes, and the bounds allow 1 minute to 2 hours.
            ChowderDuration = Cfg.F(chowder, "Duration", 1800f, "How long the food lasts (s).", 60, 7200);
            ChowderRegen = Cfg.F(chowder, "HealthRegen", 2f, "Health regen per tick while the food lasts.", 0, 20);
            // The default 600 s is 10 minutes. Unlike the food duration, this one may be set to 0.
            WarmthDuration = Cfg.F(chowder, "SkywarmthDuration", 600f, "Seconds of the Skywarmth buff.", 0, 7200);
            WarmthEitrRegen = Cfg.F(chowder, "SkywarmthEitrRegen", 0.2f, "Skywarmth eitr regen (0.2 = +20%).", 0, 5);
            WarmthStaminaRegen = Cfg.F(chowder, "SkywarmthStaminaRegen", 0.15f, "Skywarmth stamina regen (0.15 = +15%).", 0, 5);
            // From 1 to 20 chowders per craft, so a craft always yields at least one.
            ChowderCraftAmount = Cfg.I(chowder, "CraftAmount", 2, "Chowders made per craft.", 1, 20);

            // The default of 0.5 with min 2 and max 4 means half of the golems drop, each between
            // 2 and 4 shards by these bounds.
            GolemChance = Cfg.F(resources, "StoneGolemSkyfrostChance", 0.5f, "Chance a stone golem drops Skyfrost Shards (0.5 = 50%).", 0f, 1f);
            GolemMin = Cfg.I(resources, "StoneGolemSkyfrostMin", 2, "Fewest Skyfrost Shards a stone golem drops.", 0, 50);
            GolemMax = Cfg.I(resources, "StoneGolemSkyfrostMax", 4, "Most Skyfrost Shards a stone golem drops.", 0, 50);
            VeinChance = Cfg.F(resources, "SilverVeinSkyfrostChance", 0.5f,
                "Chance a fully mined silver vein also drops Skyfrost Shards (0.5 = 50%).", 0f, 1f);
            VeinMin = Cfg.I(resources, "SilverVeinSkyfrostMin", 1, "Fewest Skyfrost Shards from a silver vein.", 0, 50);
            VeinMax = Cfg.I(resources, "SilverVeinSkyfrostMax", 3, "Most Skyfrost Shards from a silver vein.", 0, 50);
            ObsidianChance = Cfg.F(resources, "ObsidianSkyfrostChance", 0.2f, "Chance a broken obsidian deposit also drops Skyfrost Shards (0.2 = 20%).", 0f, 1f);
            ObsidianMin = Cfg.I(resources, "ObsidianSkyfrostMin", 1, "Fewest Skyfrost Shards from an obsidian deposit.", 0, 50);
            // Min and max both default to 1, so the default obsidian range is a single value.
            ObsidianMax = Cfg.I(resources, "ObsidianSkyfrostMax", 1, "Most Skyfrost Shards from an obsidian deposit.", 0, 50);

            Tier4EitrRegen = Cfg.F(grimoire, "Tier4EitrRegen", 0.25f, "Frostclasp Tome eitr regen (0.25 = +25%).", 0f, 5f);
            // Bound from 1 to 4.
            Tier4Slots = Cfg.I(grimoire, "Tier4Slots", 2, "Spell slots of the Frostclasp Tome.", 1, 4);
            Tier4NoCastSlow = Cfg.B(grimoire, "Tier4CastingDoesNotSlow", true,
                "Frostclasp Tome: casting with this mod's wands and staffs doesn't slow your movement or turning.");
            // The only Cfg.B call here with two trailing arguments (false, true) after the
            // description.
            AuraVisible = Cfg.B(view, "PackboundBurst", true, "The short frost-and-fur burst when the Packbound set is put on.", false, true);
        }
    }
}
