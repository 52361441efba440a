/*
 * Provides the English text for the Meadows content. One call to Register builds a single
 * key-to-text dictionary covering the items, spells, status effects and spell pages, and passes it
 * to Translations.Add. Each key is the name without its leading "$", so HivecallSpell's Name
 * "$magic_spell_hivecall" matches the "magic_spell_hivecall" entry and shows as "Hivecall".
 */
using System.Collections.Generic;

namespace TelneNia.Biomes.Meadows
{
    /// <summary>
    /// Holds no state; the class only carries Register.
    /// </summary>
    internal static class MeadowsTranslations
    {
        /// <summary>
        /// Builds the whole table again on each call and hands it over as one batch.
        /// </summary>
        public static void Register()
        {
            // The collection initializer adds each entry through Dictionary.Add. A repeated key
            // therefore throws ArgumentException while the dictionary is being built, and nothing
            // reaches Translations.Add. Values can carry Unity rich-text tags such as
            // <color=yellow> and "\n" line breaks. Figures in the text, such as 6 m, +15% or 10
            // minutes, are fixed strings and are not read from any setting.
            Translations.Add(new Dictionary<string, string>
            {
                {"item_magicdawnquartz", "Dawnquartz"},
                {"item_magicdawnquartz_desc", "A rose-gold crystal that holds the first light of morning. It's faintly warm in the hand, and eitr gathers to it like dew."},
                {"item_magicdawnfeatherwand", "Dawnfeather Wand"},
                {"item_magicdawnfeatherwand_desc", "A rune-carved beech rod wound with a hide thong, feathers tied under a crown of knapped flint that holds a Dawnquartz point. Casts <color=yellow>Bramble Dart</color>: a thorn seed that sticks in its target and bursts into bleeding thorns a moment later. One-handed, so a shield or torch fits in the other hand. Elemental magic."},
                {"item_magicstagcrownstaff", "Stagcrown Staff"},
                {"item_magicstagcrownstaff_desc",
                    "Two of Eikthyr's hard antlers rise from an oak staff and hook together over a Dawnquartz focus, strung in place on sinew.\n" +
                    "<color=yellow>Primary, Hart's Bound:</color> bound far and high like a stag; where you land, a ring of force " +
                    "throws foes back, harder the further you fell. Cast in the air to dive.\n" +
                    "<color=yellow>Secondary, Hivecall:</color> fling an angry bee hive; for a few seconds its bees sting every foe near it with quick poison stings. Blood magic."},
                {"magic_spell_brambledart", "Bramble Dart"},
                {"magic_spell_hartsbound", "Hart's Bound"},
                {"magic_spell_hivecall", "Hivecall"},
                {"item_magicherdwardhood", "Herdward Hood"},
                {"item_magicherdwardhood_desc", "A deep deer-hide cowl stitched with sun-runes, feather tufts tied at the temples. Worn by those who keep the herds."},
                {"item_magicherdwardtunic", "Herdward Tunic"},
                {"item_magicherdwardtunic_desc", "Layered hide over meadow-green wool, a feathered capelet on the shoulders and Dawnquartz charms on the rope belt that hum quietly with eitr."},
                {"item_magicherdwardleggings", "Herdward Leggings"},
                {"item_magicherdwardleggings_desc", "Hide leggings hung with leather flaps, cross-laced into soft boots. Made for long walks through tall grass."},
                {"se_magicherdward", "Gentle Wilds"},
                {"se_magicherdward_tooltip", "Meadow animals don't notice you until you're close (6 m), unless you hurt them.\nFaster movement while casting.\nEitr regen +15%."},
                {"item_magichoneyedtea", "Honeyed Dandelion Tea"},
                {"item_magichoneyedtea_desc", "Dandelion and raspberry steeped with a spoon of honey. Settles the mind and wakes the eitr. Also leaves you <color=yellow>Warm Honey</color> for 10 minutes."},
                {"se_magicwarmhoney", "Warm Honey"},
                {"se_magicwarmhoney_tooltip", "Eitr regen +20%."},
                {"se_magicbleed", "Bleeding"},
                {"se_magicbleed_tooltip", "Thorns in the wound."},
                {"item_magicgrimoire1", "Hearthbound Primer"},
                {"item_magicgrimoire1_desc", "A first spellbook, bound in deer hide with an antler clasp. Worn in the utility slot. Use a spell page while wearing it to inscribe that spell, then cast it with any wand or staff from this book's tradition in hand."},
                {"item_magicpagehartsbound", "Spell page: Hart's Bound"},
                {"item_magicpagehartsbound_desc", "Use while wearing a Grimoire to inscribe Hart's Bound in it."},
                {"item_magicpagehivecall", "Spell page: Hivecall"},
                {"item_magicpagehivecall_desc", "Use while wearing a Grimoire to inscribe Hivecall in it."}
            });
        }
    }
}
