/*
 * Supplies the English display text for the Mistlands wand, staff, spells, status effects,
 * Mistseer gear, custard and grimoire pages as one key-to-text table, handed to Translations.Add
 * when Register is called.
 */
using System.Collections.Generic;
using TelneNia.Biomes.BlackForest;
using TelneNia.Biomes.Meadows;

namespace TelneNia.Biomes.Mistlands
{
    internal static class MistlandsTranslations
    {
        /// <summary>
        /// The table is added only when Register is called. Keys carry no leading "$", while the
        /// spell classes set Name to the same key with "$" in front: for example,
        /// "$magic_spell_echopulse" pairs with "magic_spell_echopulse" here.
        /// </summary>
        public static void Register()
        {
            // Keys must stay unique, because a duplicate key makes this Dictionary collection
            // initializer throw ArgumentException when Register runs. The values keep their
            // <color=yellow> rich-text tags and \n line breaks inside the strings.
            Translations.Add(new Dictionary<string, string>
            {
                { "item_magicmistheart", "Mistheart" },
                { "item_magicmistheart_desc", "Pale violet crystal with a dark, slow-beating heart, grown where eitr seeps from the bones of the fallen giants and the dvergr dig. Seeker soldiers grow shards of it under their carapace. It is always cool, and faintly damp, like the mist." },

                { "item_magicechochitinwand", "Echochitin Wand" },
                { "item_magicechochitinwand_desc", "A rod of Yggdrasil wood sheathed in seeker carapace, wrapped in scale hide, a shard of Mistheart humming at its tip. Casts <color=yellow>Echo Pulse</color>: a sonar wave travels toward your aim, passing through every foe in its path, striking and <color=yellow>Echo-marking</color> them. Marked foes show through the mist and take 20% more damage from spells. One-handed. Elemental magic." },

                { "item_magicrunelanternstaff", "Dvergr Runelantern Staff" },
                { "item_magicrunelanternstaff_desc", "Yggdrasil wood carved with dvergr runes, a black core caged in a rune lantern at its head, refined eitr glowing in the glass.\n<color=yellow>Primary, Gravity Well:</color> open a runic point where you aim. It drags the foes around it inward, then collapses on them.\n<color=yellow>Secondary, Mistwalk:</color> dissolve into mist and dash ahead. Nothing can hit you on the way, and a mist trail stays behind that slows foes. Elemental and blood magic." },

                { "magic_spell_echopulse", "Echo Pulse" },
                { "magic_spell_gravitywell", "Gravity Well" },
                { "magic_spell_mistwalk", "Mistwalk" },
                { "se_magicmisttrail", "Mist-bound" },
                { "se_magicmisttrail_tooltip", "Wading through clinging mist: slower." },
                { "se_magicmistwalk", "Mistwalk" },
                { "se_magicmistwalk_tooltip", "Travelling as mist: nothing can touch you." },

                // Mistseer vestry (Mistlands gear).
                { "item_magicmistseercowl", "Mistseer Cowl" },
                { "item_magicmistseercowl_desc", "A deep cowl of scale hide stiffened with seeker carapace, dvergr runes stitched round the brow in eitr-dyed thread." },
                { "item_magicmistseerrobe", "Mistseer Robe" },
                { "item_magicmistseerrobe_desc", "Layered robes in mist violet over plates of seeker shell, dvergr copper at the clasps, a Mistheart shard sewn over the heart." },
                { "item_magicmistseerleggings", "Mistseer Leggings" },
                { "item_magicmistseerleggings_desc", "Scale hide trousers with carapace knee guards, dvergr-stitched and soaked in refined eitr against the damp." },
                { "se_magicclearsight", "Clear Sight" },
                { "se_magicclearsight_tooltip", "The mist parts a little around you.\nSeekers, seeker soldiers, ticks and gjall deal 30% less damage.\nSpells cost 15% less eitr while you stand in the mist.\nEitr regen +20%." },

                // Biome brew.
                { "item_magicroyalmistcustard", "Royal Mist Custard" },
                { "item_magicroyalmistcustard_desc", "A pale, trembling custard of royal jelly set with Yggdrasil sap, magecap folded through it and a dusting of ground Mistheart on top. Rich in eitr, light on everything else. Also gives <color=yellow>Mistfed</color> for 10 minutes." },
                { "se_magicmistfed", "Mistfed" },
                { "se_magicmistfed_tooltip", "Spells cost 10% less eitr." },

                // Grimoire and its spell pages.
                { "item_magicgrimoire6", "Mistwoven Grimoire" },
                { "item_magicgrimoire6_desc", "A spellbook bound in scale hide over plates of the Queen's majestic carapace, its pages dvergr parchment that never quite dries. A Mistheart is set in the clasp. Worn in the utility slot: use a spell page while wearing it to inscribe that spell, then cast it with a wand or staff from this mod in hand. Holds three spells." },
                { "magic_grimoire6_passive", "Inscribed spells cool down 20% faster." },
                { "item_magicpagegravitywell", "Spell page: Gravity Well" },
                { "item_magicpagegravitywell_desc", "Use while wearing a Grimoire to inscribe Gravity Well in it." },
                { "item_magicpagemistwalk", "Spell page: Mistwalk" },
                { "item_magicpagemistwalk_desc", "Use while wearing a Grimoire to inscribe Mistwalk in it." }
            });
        }
    }
}
