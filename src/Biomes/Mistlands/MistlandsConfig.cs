/*
 * Declares the tunable settings for the Mistlands content and binds each one to the BepInEx config
 * file in a single pass. Bind must run before anything reads these static fields, because each
 * stays null until its entry is created. MistlandsSpells, for instance, reads the eitr costs,
 * Grimoire cooldowns, trail slow and dash timing inside its Cfg.Live callback. Each entry is
 * created through Cfg.F, Cfg.I or Cfg.B with a section, a key, a default and a description, and
 * numeric entries are followed by what read as a lower and an upper bound. The section names group
 * the entries by item: wand, staff, armor set, food, drop and Grimoire tier.
 */
using BepInEx.Configuration;

namespace TelneNia.Biomes.Mistlands
{
    /// <summary>
    /// Holds only config handles, and callers read each value through its Value. Code that reads
    /// Value at the moment of use therefore sees a changed setting without any rebinding.
    /// </summary>
    internal static class MistlandsConfig
    {
        /// <summary>
        /// Echo Pulse settings: cost and cooldown, how the wave travels and is drawn, what it does
        /// to each foe it hits, and the Echo mark it leaves.
        /// </summary>
        public static ConfigEntry<float> EchoEitr;
        public static ConfigEntry<float> EchoCooldown;
        public static ConfigEntry<float> EchoRange;
        public static ConfigEntry<float> EchoSpeed;
        public static ConfigEntry<float> EchoWidth;
        public static ConfigEntry<float> EchoEndPing;
        public static ConfigEntry<float> EchoRingSpacing;
        public static ConfigEntry<float> EchoBrightness;
        public static ConfigEntry<float> EchoBlunt;
        public static ConfigEntry<float> EchoSpirit;
        public static ConfigEntry<float> EchoStagger;
        public static ConfigEntry<float> MarkDuration;
        public static ConfigEntry<float> MarkBonus;
        public static ConfigEntry<int> EchoPierce;
        public static ConfigEntry<bool> EchoBeam;

        /// <summary>
        /// Runelantern Staff settings: its own blunt damage, Gravity Well (aim, drag, collapse and
        /// the bonus for caught foes) and Mistwalk (cost, charged range, dash motion, path shove
        /// and the slowing trail).
        /// </summary>
        public static ConfigEntry<float> StaffBlunt;
        public static ConfigEntry<float> WellEitr;
        public static ConfigEntry<float> WellCooldown;
        public static ConfigEntry<float> WellRange;
        public static ConfigEntry<float> WellSnap;
        public static ConfigEntry<float> WellRadius;
        public static ConfigEntry<float> WellDuration;
        public static ConfigEntry<float> WellPullInterval;
        public static ConfigEntry<float> WellPull;
        public static ConfigEntry<float> WellBossPull;
        public static ConfigEntry<float> CollapseRadius;
        public static ConfigEntry<float> CollapseBlunt;
        public static ConfigEntry<float> CollapseSpirit;
        public static ConfigEntry<float> CollapseStagger;
        public static ConfigEntry<float> CollapsePush;
        public static ConfigEntry<float> WellFullBonus;
        public static ConfigEntry<int> WellFullBonusAt;
        public static ConfigEntry<float> WalkEitr;
        public static ConfigEntry<float> WalkCooldown;
        public static ConfigEntry<float> WalkDistance;
        public static ConfigEntry<float> WalkMaxDistance;
        public static ConfigEntry<float> WalkChargeTime;
        public static ConfigEntry<float> WalkChargeMove;
        public static ConfigEntry<float> WalkSpeed;
        public static ConfigEntry<float> WalkTime;
        public static ConfigEntry<float> WalkGrace;
        public static ConfigEntry<float> PathRadius;
        public static ConfigEntry<float> PathPush;
        public static ConfigEntry<float> PathBlunt;
        public static ConfigEntry<float> PathStagger;
        public static ConfigEntry<float> TrailDuration;
        public static ConfigEntry<float> TrailWidth;
        public static ConfigEntry<float> TrailSlow;
        public static ConfigEntry<bool> WalkHoldToCharge;

        /// <summary>
        /// Mistseer armor per piece and its Clear Sight set bonus, then the Royal Mist Custard food
        /// and its Mistfed effect, then Mistheart drops from seeker soldiers.
        /// </summary>
        public static ConfigEntry<float> HoodArmor;
        public static ConfigEntry<float> RobeArmor;
        public static ConfigEntry<float> LeggingsArmor;
        public static ConfigEntry<float> ArmorPerLevel;
        public static ConfigEntry<float> PieceEitrRegen;
        public static ConfigEntry<float> MovementModifier;
        public static ConfigEntry<float> SetEitrRegen;
        public static ConfigEntry<float> SeekerReduction;
        public static ConfigEntry<float> MistCostReduction;
        public static ConfigEntry<float> ClearRadius;
        public static ConfigEntry<bool> AuraVisible;
        public static ConfigEntry<bool> ClearSightDemister;
        public static ConfigEntry<float> CustardHealth;
        public static ConfigEntry<float> CustardStamina;
        public static ConfigEntry<float> CustardEitr;
        public static ConfigEntry<float> CustardDuration;
        public static ConfigEntry<float> CustardRegen;
        public static ConfigEntry<float> MistfedDuration;
        public static ConfigEntry<float> MistfedCostReduction;
        public static ConfigEntry<int> CustardCraftAmount;
        public static ConfigEntry<float> SoldierChance;
        public static ConfigEntry<int> SoldierMin;
        public static ConfigEntry<int> SoldierMax;

        /// <summary>
        /// The sixth Grimoire tier, bound under its own Grimoire section rather than a Mistlands
        /// one.
        /// </summary>
        public static ConfigEntry<float> Tier6EitrRegen;
        public static ConfigEntry<float> Tier6CooldownReduction;
        public static ConfigEntry<int> Tier6Slots;

        /// <summary>
        /// Assigns every field above. No entry depends on another entry's value, so reordering
        /// these calls changes no result.
        /// </summary>
        public static void Bind()
        {
            EchoEitr = Cfg.F("Mistlands.EchochitinWand", "EchoPulseEitr", 12f,
                "Eitr cost of one Echo Pulse.", 0f, 200f);
            EchoCooldown = Cfg.F("Mistlands.EchochitinWand", "EchoPulseGrimoireCooldown", 1.5f,
                "Seconds between Echo Pulse casts from the Grimoire.", 0f, 120f);
            // Range, speed and width together shape the wave. At defaults, a 22 m wave moving at
            // 28 m/s reaches its end in about 0.79 s and strikes foes within 1.2 m of its line,
            // plus their own size.
            EchoRange = Cfg.F("Mistlands.EchochitinWand", "WaveRange", 22f,
                "How far the echo wave travels toward your crosshair before it fades (m). Walls, rocks and the ground stop it sooner. It only hits what it visibly reaches.", 3f, 80f);
            EchoSpeed = Cfg.F("Mistlands.EchochitinWand", "WaveSpeed", 28f,
                "How fast the echo wave travels (m/s). Foes are struck the moment the wave's head reaches them.", 5f, 200f);
            EchoWidth = Cfg.F("Mistlands.EchochitinWand", "WaveWidth", 1.2f,
                "How far from the wave's line a foe is still struck (m, added to the foe's own size). The rings are drawn this wide.", 0.2f, 6f);
            // Bound with Cfg.I, so it is a whole count. Here 0 means no limit rather than no
            // pierce, so the wave passes through every foe in range.
            EchoPierce = Cfg.I("Mistlands.EchochitinWand", "WavePierce", 6,
                "How many foes the wave passes through; it stops on the next one. 0 = no limit.", 0, 50);
            // A radius of 0 turns the end ping off instead of pinging a single point. The ping
            // marks foes without damaging them, so it only spreads the Echo mark.
            EchoEndPing = Cfg.F("Mistlands.EchochitinWand", "WaveEndPingRadius", 3f,
                "Where the wave ends (its full range, a wall, or its last foe) it sends out a small sonar ping that Echo-marks foes within this radius, without damage (m). 0 = off.", 0f, 15f);
            // This entry and the next two pass an extra false after their bounds, unlike the
            // damage and range entries around them. At 22 m range and 1.6 m spacing, about 13
            // rings fit along a full-length wave (22 / 1.6 = 13.75).
            EchoRingSpacing = Cfg.F("Mistlands.EchochitinWand", "WaveRingSpacing", 1.6f,
                "Distance between the echo rings the wave leaves along its path (m). Smaller = more rings.", 0.5f, 10f, false);
            EchoBrightness = Cfg.F("Mistlands.EchochitinWand", "WaveBrightness", 1f,
                "Brightness of the wave, its rings and its trail (0.3 = faint, 2 = bright).", 0.1f, 3f, false);
            EchoBeam = Cfg.B("Mistlands.EchochitinWand", "WaveTrail", true,
                "Draw a glowing line along the wave's whole path that fades after it ends. Off = rings and the wave head only.", false);
            // Blunt and spirit are base values. Both are multiplied by the caster's skill and
            // quality power, so the final damage is these numbers times that power.
            EchoBlunt = Cfg.F("Mistlands.EchochitinWand", "PulseBlunt", 22f,
                "Blunt damage of the echo to each foe (times skill/quality power).", 0f, 500f);
            EchoSpirit = Cfg.F("Mistlands.EchochitinWand", "PulseSpirit", 12f,
                "Spirit damage of the echo to each foe (times power).", 0f, 500f);
            EchoStagger = Cfg.F("Mistlands.EchochitinWand", "PulseStagger", 0.6f,
                "Stagger multiplier of the echo.", 0f, 10f);
            MarkDuration = Cfg.F("Mistlands.EchochitinWand", "EchoMarkDuration", 8f,
                "Seconds a foe stays Echo-marked (outlined) after the echo finds it.", 0f, 60f);
            // A share, not a flat amount: 0.2 turns a 100-damage spell hit on a marked foe into
            // 120. MistlandsSpells hooks EchoMark.BonusDamage into Combat.BeforeSpellHit for this,
            // so the bonus applies to any caster's spell from this mod.
            MarkBonus = Cfg.F("Mistlands.EchochitinWand", "EchoMarkBonusDamage", 0.2f,
                "Echo-marked foes take this much more damage from spells of this mod, from anyone (0.2 = +20%).", 0f, 3f);

            StaffBlunt = Cfg.F("Mistlands.RunelanternStaff", "StaffBlunt", 34f,
                "The staff's own blunt damage (tooltip).", 0f, 500f);
            WellEitr = Cfg.F("Mistlands.RunelanternStaff", "GravityWellEitr", 45f,
                "Eitr cost of Gravity Well.", 0f, 200f);
            WellCooldown = Cfg.F("Mistlands.RunelanternStaff", "GravityWellGrimoireCooldown", 10f,
                "Seconds between Gravity Well casts from the Grimoire.", 0f, 120f);
            WellRange = Cfg.F("Mistlands.RunelanternStaff", "WellRange", 25f,
                "How far away you can open the well (m).", 3f, 80f);
            WellSnap = Cfg.F("Mistlands.RunelanternStaff", "WellSnapToFoe", 3f,
                "A foe this close to the aimed point gets the well right under it (m).", 0f, 10f);
            // Sets where foes are dragged from. The rune circle and core are sized from this
            // value, so changing it resizes the visuals as well.
            WellRadius = Cfg.F("Mistlands.RunelanternStaff", "PullRadius", 9f,
                "Radius the well drags foes from (m). The well's rune circle and black core are drawn to match (12 m radius = the size of 0.7.3). (0.8.3: was WellPullRadius 12)", 1f, 40f);
            WellDuration = Cfg.F("Mistlands.RunelanternStaff", "WellDuration", 3f,
                "Seconds the well drags before it collapses.", 0.5f, 15f);
            // Together with WellDuration, this fixes how many drags happen: at defaults, 3 s /
            // 0.25 s gives about 12 drags before the collapse. Shortening the interval raises the
            // count without changing the strength of each drag.
            WellPullInterval = Cfg.F("Mistlands.RunelanternStaff", "PullEvery", 0.25f,
                "Seconds between drags. (0.7.3: was PullInterval 0.5)", 0.05f, 3f);
            WellPull = Cfg.F("Mistlands.RunelanternStaff", "PullStrength", 30f,
                "How hard each drag pulls a foe toward the centre.", 0f, 300f);
            // A share of PullStrength, so at defaults a boss gets 30 × 0.3 = 9 per drag. A value
            // of 0 leaves bosses unmoved by the well.
            WellBossPull = Cfg.F("Mistlands.RunelanternStaff", "BossPullShare", 0.3f,
                "Bosses are dragged with only this share of the strength.", 0f, 1f);
            // Separate from PullRadius. At defaults, foes are dragged from up to 9 m away, but
            // only those within 3.5 m of the centre at the collapse take the damage.
            CollapseRadius = Cfg.F("Mistlands.RunelanternStaff", "CollapseRadius", 3.5f,
                "Radius of the collapse that deals the damage (m).", 0.5f, 15f);
            CollapseBlunt = Cfg.F("Mistlands.RunelanternStaff", "CollapseBlunt", 70f,
                "Blunt damage of the collapse (times power).", 0f, 1000f);
            CollapseSpirit = Cfg.F("Mistlands.RunelanternStaff", "CollapseSpirit", 40f,
                "Spirit damage of the collapse (times power).", 0f, 1000f);
            CollapseStagger = Cfg.F("Mistlands.RunelanternStaff", "CollapseStagger", 2.5f,
                "Stagger multiplier of the collapse.", 0f, 20f);
            // Given in meters, not force. MistlandsSpells.PushForMeters turns meters into
            // knockback as sqrt(200 × meters) × mass / 2.5, with mass floored at 0.5 and 10 used
            // when there is no rigidbody. So 10 m on a mass of 10 gives about 179.
            CollapsePush = Cfg.F("Mistlands.RunelanternStaff", "CollapsePushDistance", 10f,
                "How far the collapse throws every caught foe back out from the centre (m, about; heavy or rooted foes travel less). (0.7.3: was CollapsePush)", 0f, 40f);
            // The bonus ramps from none at one caught foe up to this full share at
            // CaughtForFullBonus foes. With defaults, six caught foes double the collapse damage.
            WellFullBonus = Cfg.F("Mistlands.RunelanternStaff", "CaughtDamageBonus", 1f,
                "The collapse hits harder the more foes the well caught: +this share at CaughtForFullBonus foes (1 = double damage), scaling up from one foe (no bonus).", 0f, 5f);
            // The lower bound of 2 keeps the full-bonus point above the single foe, which earns no
            // bonus.
            WellFullBonusAt = Cfg.I("Mistlands.RunelanternStaff", "CaughtForFullBonus", 6,
                "Foes the well must catch for the full CaughtDamageBonus.", 2, 30);
            WalkEitr = Cfg.F("Mistlands.RunelanternStaff", "MistwalkEitr", 30f,
                "Eitr cost of Mistwalk.", 0f, 200f);
            WalkCooldown = Cfg.F("Mistlands.RunelanternStaff", "MistwalkGrimoireCooldown", 6f,
                "Seconds between Mistwalk casts from the Grimoire.", 0f, 120f);
            // A tap, a Grimoire cast, and every cast while hold-to-charge is off all travel this
            // minimum. Holding the cast charges the range up to MistwalkMaxDistance over
            // MistwalkChargeTime.
            WalkDistance = Cfg.F("Mistlands.RunelanternStaff", "MistwalkMinDistance", 10f,
                "How far a tapped Mistwalk (and a Grimoire cast) carries you (m). Walls stop you short. (0.7.3: was MistwalkDistance 11)", 2f, 60f);
            WalkMaxDistance = Cfg.F("Mistlands.RunelanternStaff", "MistwalkMaxDistance", 40f,
                "How far a fully charged Mistwalk carries you (m), toward where you aim.", 2f, 100f);
            WalkHoldToCharge = Cfg.B("Mistlands.RunelanternStaff", "MistwalkHoldToCharge", true,
                "Hold the Mistwalk cast to charge its range (a marker shows where you will land), let go to dash. Off = every cast goes MistwalkMinDistance.", false);
            // At defaults, a full 1.5 s hold raises the dash from 10 m to 40 m. A shorter hold
            // gives a range in between.
            WalkChargeTime = Cfg.F("Mistlands.RunelanternStaff", "MistwalkChargeTime", 1.5f,
                "Seconds of holding for the full MistwalkMaxDistance.", 0.1f, 10f);
            // A share of normal speed, so 0.5 halves movement while charging. The lower bound of
            // 0.05 keeps the player from being frozen in place.
            WalkChargeMove = Cfg.F("Mistlands.RunelanternStaff", "MistwalkChargeMoveSpeed", 0.5f,
                "Share of your movement speed while you hold a Mistwalk charge.", 0.05f, 1f);
            WalkSpeed = Cfg.F("Mistlands.RunelanternStaff", "MistwalkSpeed", 38f,
                "How fast you travel as mist (m/s).", 5f, 120f);
            // MistwalkSpeed sets the travel rate, but this sets a floor on dash time. A 10 m dash
            // at 38 m/s would take about 0.26 s, so it is held to 0.3 s. MistlandsSpells also adds
            // this value, MistwalkGrace and 0.6 s to get the Mistwalk status effect's TTL, which
            // is 1.05 s at defaults.
            WalkTime = Cfg.F("Mistlands.RunelanternStaff", "MistwalkTime", 0.3f,
                "Shortest time a dash takes (s): short dashes are not faster than this.", 0.1f, 2f);
            // Picks which foes near the dash line take PathBlunt and PathStagger and are shoved
            // about PathPushDistance.
            PathRadius = Cfg.F("Mistlands.RunelanternStaff", "PathRadius", 1.6f,
                "Foes this close to your path are shoved aside (m).", 0f, 6f);
            PathPush = Cfg.F("Mistlands.RunelanternStaff", "PathPushDistance", 3f,
                "How far foes in your path are shoved aside (m, about).", 0f, 20f);
            PathBlunt = Cfg.F("Mistlands.RunelanternStaff", "PathBlunt", 12f,
                "Blunt damage to each foe you pass through (times skill/quality power).", 0f, 500f);
            PathStagger = Cfg.F("Mistlands.RunelanternStaff", "PathStagger", 1.5f,
                "Stagger multiplier of that hit.", 0f, 10f);
            // Extends the no-hit window past the end of the dash. It is also part of the Mistwalk
            // effect's TTL, so raising it lengthens that effect too.
            WalkGrace = Cfg.F("Mistlands.RunelanternStaff", "MistwalkGrace", 0.15f,
                "Seconds after the dash during which you still can't be hit.", 0f, 2f);
            TrailDuration = Cfg.F("Mistlands.RunelanternStaff", "TrailDuration", 5f,
                "Seconds the mist trail stays behind you.", 0f, 30f);
            TrailWidth = Cfg.F("Mistlands.RunelanternStaff", "TrailWidth", 1.6f,
                "How far from the trail's line a foe is caught by it (m).", 0.3f, 6f);
            // MistlandsSpells negates this into the trail slow's speed modifier, so 0.45 becomes
            // -0.45. The upper bound of 0.95 keeps foes in the trail from being stopped outright.
            TrailSlow = Cfg.F("Mistlands.RunelanternStaff", "TrailSlow", 0.45f,
                "Foes in the mist trail move this much slower.", 0f, 0.95f);

            HoodArmor = Cfg.F("Mistlands.Mistseer", "HoodArmor", 14f,
                "Armor of the cowl.", 0f, 200f);
            RobeArmor = Cfg.F("Mistlands.Mistseer", "RobeArmor", 22f,
                "Armor of the robe.", 0f, 200f);
            LeggingsArmor = Cfg.F("Mistlands.Mistseer", "LeggingsArmor", 20f,
                "Armor of the leggings.", 0f, 200f);
            // Added per upgrade level, at half rate for the cowl. A robe with base armor 22, for
            // example, gains 2 per level.
            ArmorPerLevel = Cfg.F("Mistlands.Mistseer", "ArmorPerLevel", 2f,
                "Armor per upgrade (half for the cowl).", 0f, 50f);
            PieceEitrRegen = Cfg.F("Mistlands.Mistseer", "PieceEitrRegen", 0.08f,
                "Eitr regen bonus of each piece (0.08 = +8%).", 0f, 2f);
            // The default of 0 means no penalty. Negative values slow the wearer and positive
            // values speed them up.
            MovementModifier = Cfg.F("Mistlands.Mistseer", "MovementModifier", 0f,
                "Movement speed modifier of each piece, like vanilla armor (-0.05 = 5% slower; 0 = no penalty, as before 0.8.4).", -0.5f, 0.5f);
            SetEitrRegen = Cfg.F("Mistlands.Mistseer", "SetEitrRegen", 0.2f,
                "Clear Sight: eitr regen bonus of the full set.", 0f, 3f);
            // Clear Sight bonuses need the full set. This one cuts hits from the listed Mistlands
            // creatures by a share, but not hits from the Queen.
            SeekerReduction = Cfg.F("Mistlands.Mistseer", "SeekerGjallDamageReduction", 0.3f,
                "Clear Sight: hits from seekers, seeker soldiers, ticks and gjall deal this much less (0.3 = 30% less). The Queen is not included.", 0f, 1f);
            MistCostReduction = Cfg.F("Mistlands.Mistseer", "MistSpellCostReduction", 0.15f,
                "Clear Sight: spells cost this much less eitr while you stand in the Mistlands mist.", 0f, 0.9f);
            // ClearSightRadius, ClearSightPartsMist and MistAura pass an extra true after the
            // false flag that the other entries lack. A radius of 0 also turns the clearing off.
            ClearRadius = Cfg.F("Mistlands.Mistseer", "ClearSightRadius", 5f,
                "Clear Sight: the mist parts this far around you (m), like a small wisplight. 0 = off.", 0f, 20f, false, true);
            ClearSightDemister = Cfg.B("Mistlands.Mistseer", "ClearSightPartsMist", true,
                "Clear Sight: the mist parts around you. Off = no clearing (the other parts of the bonus stay).", false, true);
            AuraVisible = Cfg.B("Mistlands.Mistseer", "MistAura", true,
                "Show the Clear Sight mist wisps and rune glints around the wearer.", false, true);

            CustardHealth = Cfg.F("Mistlands.RoyalMistCustard", "Health", 20f,
                "Health from the custard.", 0f, 200f);
            CustardStamina = Cfg.F("Mistlands.RoyalMistCustard", "Stamina", 12f,
                "Stamina from the custard.", 0f, 200f);
            CustardEitr = Cfg.F("Mistlands.RoyalMistCustard", "Eitr", 85f,
                "Eitr from the custard.", 0f, 300f);
            // Lasts 1800 s (30 minutes) by default, and the lower bound keeps any custard lasting
            // at least a minute.
            CustardDuration = Cfg.F("Mistlands.RoyalMistCustard", "Duration", 1800f,
                "How long the custard lasts (seconds).", 60f, 7200f);
            CustardRegen = Cfg.F("Mistlands.RoyalMistCustard", "HealthRegen", 3f,
                "Health regen per tick from the custard.", 0f, 50f);
            CustardCraftAmount = Cfg.I("Mistlands.RoyalMistCustard", "CraftAmount", 2,
                "Custards made per craft.", 1, 20);
            // Mistfed runs on its own timer, 600 s by default, which is shorter than the food
            // itself. A value of 0 gives no Mistfed at all.
            MistfedDuration = Cfg.F("Mistlands.RoyalMistCustard", "MistfedDuration", 600f,
                "Seconds of Mistfed after eating.", 0f, 7200f);
            MistfedCostReduction = Cfg.F("Mistlands.RoyalMistCustard", "MistfedSpellCostReduction", 0.1f,
                "Mistfed: spells cost this much less eitr (0.1 = 10% less).", 0f, 0.9f);

            // A chance rolled per seeker soldier. When it succeeds, the soldier drops an amount
            // between SeekerSoldierDropMin and SeekerSoldierDropMax Mistheart.
            SoldierChance = Cfg.F("Mistlands.Mistheart", "SeekerSoldierDropChance", 0.35f,
                "Chance a seeker soldier drops Mistheart.", 0f, 1f);
            SoldierMin = Cfg.I("Mistlands.Mistheart", "SeekerSoldierDropMin", 1,
                "Fewest Mistheart a seeker soldier drops.", 0, 50);
            SoldierMax = Cfg.I("Mistlands.Mistheart", "SeekerSoldierDropMax", 2,
                "Most Mistheart a seeker soldier drops.", 0, 50);

            Tier6Slots = Cfg.I("Grimoire.Tier6", "Slots", 3,
                "Spell slots of the Mistwoven Grimoire.", 1, 8);
            Tier6EitrRegen = Cfg.F("Grimoire.Tier6", "EitrRegen", 0.3f,
                "Eitr regen bonus of the Mistwoven Grimoire.", 0f, 3f);
            // A share off each Grimoire cooldown: 0.2 cuts the 10 s Gravity Well cooldown to 8 s.
            Tier6CooldownReduction = Cfg.F("Grimoire.Tier6", "CooldownReduction", 0.2f,
                "Inscribed spells cool down this much faster (0.2 = 20% shorter Grimoire cooldowns).", 0f, 0.9f);
        }
    }
}
