/*
 * Builds one line of spell numbers for an item tooltip by reading the same config entries the
 * spells use. Costs pass through SpellCost.Apply for the local player, and damage passes through
 * Balance.DamageFactor. TooltipPatch decides which spell ids an item carries: the Dawnfeather wand
 * gives the dart, a magic weapon gives its primary and secondary spells, and anything else is
 * checked as a grimoire page. Append turns each id into a coloured line, and the block is added to
 * the end of the engine's tooltip.
 */
using System.Text;
using HarmonyLib;
using TelneNia.Biomes.BlackForest;
using TelneNia.Biomes.Meadows;
using TelneNia.Biomes.Mistlands;
using TelneNia.Biomes.Mountain;
using TelneNia.Biomes.Plains;
using TelneNia.Biomes.Swamp;
using TelneNia.Grimoire;

namespace TelneNia.Spells;

// The tooltip shows the numbers: the real cost, the damage with the damage scaler applied, the
// cooldown. Built from the same values the spells cast with, so it cannot go stale.
internal static class SpellStats
{
    /// <summary>
    /// This is compared against m_shared.m_name, which holds the localization key rather than the
    /// prefab name.
    /// </summary>
    private const string DawnfeatherName = "$item_magicdawnfeatherwand";
    /// <summary>
    /// The same id keys the dart's line in Line and its damage factor in D.
    /// </summary>
    internal const string DartId = "meadows_brambledart";

    // Half a digit is enough; whole numbers stay whole.
    private static string N(float v) => v.ToString(v >= 10f ? "0" : "0.#",
        System.Globalization.CultureInfo.InvariantCulture);

    // The damage scaler applies, so the number shown is the one that lands.
    private static string D(string id, float v) => N(v * Balance.DamageFactor(id));

    /// <summary>
    /// Cost depends on the player viewing the tooltip, because the spell's base eitr is adjusted
    /// for the local player.
    /// </summary>
    private static string Cost(Spell s)
        => N(SpellCost.Apply(Player.m_localPlayer, s.Eitr)) + " eitr";

    /// <summary>
    /// Returns an empty string when there is no cooldown, so each case can append cd without
    /// checking. For example, 4 gives ", 4 s Grimoire cooldown".
    /// </summary>
    private static string Cd(Spell s)
        => s.GrimoireCooldown > 0f ? ", " + N(s.GrimoireCooldown) + " s Grimoire cooldown" : "";

    // The numbers come from the same files the spells cast with, so an edited value moves here too.
    // The dart is built straight off its config — it has no spell to ask.
    public static string Line(string id)
    {
        // The dart is checked before SpellBook.Get because it has no spell entry to look up.
        if (id == DartId)
        {
            // Only the burst's slash and pierce go through D. The direct pierce hit and the bleed
            // are shown as their raw config values.
            return $"{N(SpellCost.Apply(Player.m_localPlayer,
                       MeadowsConfig.DartEitr.Value))} eitr, {N(MeadowsConfig.DartPierce.Value)} pierce" +
                   $" hit, then a {N(MeadowsConfig.DartRadius.Value)} m burst of" +
                   $" {D(DartId, MeadowsConfig.DartSlash.Value)} slash +" +
                   $" {D(DartId, MeadowsConfig.DartBurstPierce.Value)} pierce and" +
                   $" {N(MeadowsConfig.BleedPerTick.Value)} bleed/s for {N(MeadowsConfig.BleedDuration.Value)} s";
        }

        // An unknown id returns null, and Append then writes nothing for it.
        var s = SpellBook.Get(id);
        if (s == null)
        {
            return null;
        }

        // Cost and cooldown are computed once, before the switch. The default case returns only
        // these two for spells that have no line of their own.
        var cost = Cost(s);
        var cd = Cd(s);
        switch (id)
        {
            case "meadows_hartsbound":
                // The height multiplier is shown through N, not D, because it is a factor rather
                // than damage.
                return $"{cost}, {D(id, MeadowsConfig.HartsBlunt.Value)} blunt landing ring" +
                       $" ({N(MeadowsConfig.HartsRadius.Value)} m), up to x" +
                       $"{N(MeadowsConfig.HartsHeightDamageMax.Value)} from height" + cd;
            case "meadows_hivecall":
                // The target cap is an integer count, so it is interpolated without N.
                return $"{cost}, {D(id, MeadowsConfig.HivePierce.Value)} pierce +" +
                       $" {D(id, MeadowsConfig.HivePoison.Value)} poison per sting every" +
                       $" {N(MeadowsConfig.HiveTick.Value)} s for {N(MeadowsConfig.HiveDuration.Value)} s, up to {MeadowsConfig.HiveMaxTargets.Value} foes" + cd;
            case "blackforest_wispseeker":
                return $"{cost}, {D(id, BlackForestConfig.SeekerBlunt.Value)} blunt, then" +
                       $" {BlackForestConfig.WispCount.Value} wisps of" +
                       $" {D(id, BlackForestConfig.WispBlunt.Value)} blunt" + cd;
            case "blackforest_amberentomb":
                return $"{cost}, {D(id, BlackForestConfig.GlobBlunt.Value)} blunt, sealed" +
                       $" {N(BlackForestConfig.EntombDuration.Value)} s, shatter" +
                       $" {D(id, BlackForestConfig.ShatterBlunt.Value)} blunt +" +
                       $" {D(id, BlackForestConfig.ShatterPierce.Value)} pierce" + cd;
            case "blackforest_barrowlantern":
                return $"{cost}, {D(id, BlackForestConfig.LanternSpirit.Value)} spirit to each undead every" +
                       $" {N(BlackForestConfig.LanternTick.Value)} s for" +
                       $" {N(BlackForestConfig.LanternDuration.Value)} s" +
                       $" ({N(BlackForestConfig.LanternRadius.Value)} m)" + cd;
            // This line has no cooldown suffix. The per-second drain also goes through
            // SpellCost.Apply, and the heal fraction is shown as a percentage, so 0.25 appears as
            // "25%".
            case "swamp_siphontether":
                return $"{cost} + {N(SpellCost.Apply(Player.m_localPlayer,
                           SwampConfig.TetherEitrPerSecond.Value))}/s, drains" +
                       $" {D(id, SwampConfig.TetherDamagePerSecond.Value)} health/s for up to" +
                       $" {N(SwampConfig.TetherMaxDuration.Value)} s, heals" +
                       $" {N(SwampConfig.TetherHealFraction.Value * 100f)}% of it";
            case "swamp_gravetide":
                return $"{cost}, {D(id, SwampConfig.TideBlunt.Value)} blunt wave" +
                       $" ({N(SwampConfig.TideRange.Value)} m), Soaked" +
                       $" {N(SwampConfig.SoakDuration.Value)} s" + cd;
            case "swamp_rotbloom":
                return $"{cost}, totem for {N(SwampConfig.BloomDuration.Value)} s, every" +
                       $" {N(SwampConfig.BloomInterval.Value)} s pulls with" +
                       $" {D(id, SwampConfig.BloomBlunt.Value)} blunt +" +
                       $" {D(id, SwampConfig.BloomPoison.Value)} poison" + cd;
            case "mountain_spirithowl":
                return $"{cost}, {MountainConfig.HowlBites.Value} bites of" +
                       $" {D(id, MountainConfig.HowlSlash.Value)} slash +" +
                       $" {D(id, MountainConfig.HowlPierce.Value)} pierce" + cd;
            case "mountain_crystalbastion":
                return $"{cost}, wall for {N(MountainConfig.WallDuration.Value)} s, shatters for" +
                       $" {D(id, MountainConfig.ShatterPierce.Value)} pierce +" +
                       $" {D(id, MountainConfig.ShatterBlunt.Value)} blunt" + cd;
            case "mountain_galestep":
                return $"{cost}, {D(id, MountainConfig.GaleBlunt.Value)} blunt gust" +
                       $" ({N(MountainConfig.GaleRange.Value)} m)" + cd;
            case "plains_needlevolley":
                return $"{cost}, {PlainsConfig.NeedleCount.Value} stingers of" +
                       $" {D(id, PlainsConfig.NeedlePierce.Value)} pierce +" +
                       $" {D(id, PlainsConfig.NeedlePoison.Value)} poison, {PlainsConfig.PiercedStacks.Value}" +
                       $" stacks burst for {D(id, PlainsConfig.BurstPierce.Value)} pierce" + cd;
            case "plains_pitchgeyser":
                return $"{cost}, {D(id, PlainsConfig.GeyserBlunt.Value)} blunt, glued" +
                       $" {N(PlainsConfig.GlueDuration.Value)} s, pool" +
                       $" {N(PlainsConfig.PoolDuration.Value)} s (lit:" +
                       $" {D(id, PlainsConfig.BurnFire.Value)} fire)" + cd;
            case "plains_kingbrand":
                return $"{cost}, brand {N(PlainsConfig.BrandDuration.Value)} s, death flare" +
                       $" {D(id, PlainsConfig.FlareFire.Value)} fire +" +
                       $" {D(id, PlainsConfig.FlareSpirit.Value)} spirit" +
                       $" ({N(PlainsConfig.FlareRadius.Value)} m)" + cd;
            // The mark bonus is stored as a fraction and multiplied by 100 for display, so 0.15
            // reads "+15%".
            case "mistlands_echopulse":
                return $"{cost}, {D(id, MistlandsConfig.EchoBlunt.Value)} blunt +" +
                       $" {D(id, MistlandsConfig.EchoSpirit.Value)} spirit to each foe, marked" +
                       $" +{N(MistlandsConfig.MarkBonus.Value * 100f)}% spell damage" + cd;
            case "mistlands_gravitywell":
                // The full bonus is shown together with the catch count at which it applies.
                return $"{cost}, collapse {D(id, MistlandsConfig.CollapseBlunt.Value)} blunt +" +
                       $" {D(id, MistlandsConfig.CollapseSpirit.Value)} spirit, up to +" +
                       $"{N(MistlandsConfig.WellFullBonus.Value * 100f)}% with" +
                       $" {MistlandsConfig.WellFullBonusAt.Value} caught" + cd;
            case "mistlands_mistwalk":
                return $"{cost}, dash {N(MistlandsConfig.WalkDistance.Value)} to" +
                       $" {N(MistlandsConfig.WalkMaxDistance.Value)} m," +
                       $" {D(id, MistlandsConfig.PathBlunt.Value)} blunt to foes on the path" + cd;
            default:
                return cost + cd;
        }
    }

    // Another mod reading the spell can throw — and a throw here would fall straight back to the
    // engine's tooltip and lose the rest of the text. One spell blank beats the whole tooltip.
    private static void Append(StringBuilder sb, string label, string id)
    {
        // If a spell's line cannot be built, only that spell is left out and the rest of the
        // tooltip still renders.
        string line;
        try { line = Line(id); }
        catch (System.Exception ex) { Log.WarnOnce("stats:" + id, $"spell stats {id}: {ex.Message}"); return; }
        if (line == null) return;
        // The spell is looked up again here only to get its display name.
        var s = SpellBook.Get(id);
        // The dart has no spell, and says it in its own name.
        var name = s != null ? s.Name : "$magic_spell_brambledart";
        // The label goes before the name, so a weapon with two spells shows "Primary, Name:" and
        // "Secondary, Name:".
        sb.Append("\n<color=yellow>").Append(label).Append(name).Append(":</color> <color=orange>")
            .Append(line).Append("</color>");
    }

    /// <summary>
    /// Only the six-parameter GetTooltip overload is patched, and the postfix reads only the item
    /// and the result.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class TooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Items without shared data leave the tooltip unchanged.
            if (item?.m_shared == null) return;
            var sb = new StringBuilder();

            // Checked before IsMagicWeapon, so this wand shows the dart line and none of its
            // weapon spells.
            if (item.m_shared.m_name == DawnfeatherName)
            {
                Append(sb, "", DartId);
            }
            else if (SpellBook.IsMagicWeapon(item))
            {
                var primary = SpellBook.ForWeapon(item, false);
                var secondary = SpellBook.ForWeapon(item, true);
                // The "Primary, " label is used only when a secondary spell exists too. A weapon
                // with a single spell shows it without a label.
                if (primary != null) Append(sb, secondary != null ? "Primary, " : "", primary.Id);
                if (secondary != null) Append(sb, "Secondary, ", secondary.Id);
            }
            else
            {
                // A non-null id means the item is a grimoire page for that spell.
                var id = GrimoireBook.SpellOfPage(item);
                if (id != null) Append(sb, "", id);
            }

            // Each Append entry already begins with a newline, so the extra newline here leaves a
            // blank line between the engine's text and the spell block.
            if (sb.Length > 0) __result += "\n" + sb;
        }
    }
}
