/*
 * Registers the English display text for the Black Forest content: a wand, a staff with two
 * spells, a three-piece armor set with its set effect, a drink with its status effect, and a
 * utility spellbook with spell pages. Keys carry no leading "$". References elsewhere add it, as
 * "$item_" plus the prefab name in lower case, so each item key has to stay the lower-case prefab
 * name. Values may hold Unity rich-text color tags and "\n" breaks.
 */
using System.Collections.Generic;

namespace TelneNia.Biomes.BlackForest;

// String-table entries (English).
internal static class BlackForestTranslations
{
    /// <summary>
    /// Keeps no state of its own. It builds one dictionary and passes it to Translations.Add, so
    /// its only effect is that single call.
    /// </summary>
    public static void Register()
    {
        // Keys come in pairs: item_X with item_X_desc, and se_X with se_X_tooltip, while spells
        // use magic_spell_X. The percentages and durations in the tooltips are literal text and
        // are not read from any config entry, so they stay as written if BlackForestConfig values
        // change.
        Translations.Add(new Dictionary<string, string>
        {
            // Wand.
            {"item_magicwispwoodwand", "Wispwood Wand"},
            {"item_magicwispwoodwand_desc",
                "Dark fine wood bound in blue troll hide and bronze, a greydwarf eye caged under a shard of amber where a wisp-light flickers. Casts <color=yellow>Wisp Seeker</color>: a slow ghost-light that hunts its target and, when it strikes, splits into three small wisps that go after other foes nearby. One-handed. Elemental magic."},

            // Staff.
            {"item_magicambersapstaff", "Ambersap Staff"},
            {"item_magicambersapstaff_desc",
                "A twisted fine-wood staff whose tendrils cage a hanging drop of amber.\n"
                + "<color=yellow>Primary, Amber Entomb:</color> lob a glob of sap that seals the first foe it hits in amber for a few seconds (bosses are only slowed). Strike the amber to shatter it for heavy damage.\n"
                + "<color=yellow>Secondary, Barrow Lantern:</color> set a floating grave-lantern that lights the area for a while and drains the undead around it, feeding a little of their life back to you. Blood and elemental magic."},

            // Spells and status effects.
            {"magic_spell_wispseeker", "Wisp Seeker"},
            {"magic_spell_amberentomb", "Amber Entomb"},
            {"magic_spell_barrowlantern", "Barrow Lantern"},
            {"se_magicamberentomb", "Entombed in amber"},
            {"se_magicamberentomb_tooltip", "Sealed in hardened sap. The next blow shatters it."},
            {"se_magicamberslow", "Sap-bound"},
            {"se_magicamberslow_tooltip", "Thick sap drags at every step."},

            // Set items (Gravewarden).
            {"item_magicbarrowgrovehood", "Barrowgrove Hood"},
            {"item_magicbarrowgrovehood_desc", "A deep hood of blue troll hide, bronze-stitched, with amber beads that catch the light of wisps."},
            {"item_magicbarrowgrovetunic", "Barrowgrove Tunic"},
            {"item_magicbarrowgrovetunic_desc", "A long troll-hide robe split for walking, bronze fittings and amber charms on the belt. Worn by those who keep the barrows quiet."},
            {"item_magicbarrowgroveleggings", "Barrowgrove Leggings"},
            {"item_magicbarrowgroveleggings_desc", "Troll-hide wraps bound with bronze and bone, for long nights among the grave mounds."},
            {"se_magicbarrowgrove", "Gravewarden"},
            {"se_magicbarrowgrove_tooltip", "+25% damage to the undead.\nA dim wisp-light walks with you.\nEitr regen +15%."},

            // Consumable.
            {"item_magicwispeyebroth", "Wisp-Eye Broth"},
            {"item_magicwispeyebroth_desc",
                "Blueberries and carrot simmered with a greydwarf eye and a pinch of amber. Tastes like cold mist; the eitr comes on fast. Also gives <color=yellow>Wisp Sight</color> for 10 minutes."},
            {"se_magicwispsight", "Wisp Sight"},
            {"se_magicwispsight_tooltip", "Elemental magic +5.\nEitr regen +15%."},

            // Utility: Barkbound Folio + spell pages.
            {"item_magicgrimoire2", "Barkbound Folio"},
            {"item_magicgrimoire2_desc", "A spellbook with troll-hide boards, bronze clasps and an amber cabochon. The Elder's power is bound in its spine. Worn in the utility slot: use a spell page while wearing it to inscribe that spell, then cast it with a wand from this mod in hand."},
            {"magic_grimoire2_passive", "After 10 s out of combat, your next spell costs no eitr."},
            {"item_magicpageamberentomb", "Spell page: Amber Entomb"},
            {"item_magicpageamberentomb_desc", "Use while wearing a Grimoire to inscribe Amber Entomb in it."},
            {"item_magicpagebarrowlantern", "Spell page: Barrow Lantern"},
            {"item_magicpagebarrowlantern_desc", "Use while wearing a Grimoire to inscribe Barrow Lantern in it."},
        });
    }
}
