/*
 * Supplies the English text for the Plains content. Register passes one dictionary to
 * Translations.Add, covering item names and descriptions, spell names, one message and
 * status-effect names with tooltips. Keys come in pairs: an item key goes with the same key plus
 * _desc, and a status-effect key goes with the same key plus _tooltip.
 */
using System.Collections.Generic;

namespace TelneNia.Biomes.Plains
{
    /// <summary>
    /// Holds no state. Register is its only member, and it builds a new dictionary on each call.
    /// </summary>
    internal static class PlainsTranslations
    {
        /// <summary>
        /// Several descriptions use Unity rich-text colour tags and \n line breaks. When editing
        /// the text, keep each &lt;color=yellow&gt; paired with its &lt;/color&gt; so the rest of
        /// the string is not tinted.
        /// </summary>
        public static void Register()
        {
            // Every figure in these strings is literal text: half damage, +15%, +20%, 20%, 10
            // minutes and three spells. SE_Sunsworn reads its deathsquito cut and daylight eitr
            // bonus from PlainsConfig, so changing those settings leaves this tooltip text
            // unchanged.
            Translations.Add(new Dictionary<string, string>
            {
                // ---- the stone ----
                { "item_magicsunglass", "Sunglass" },
                { "item_magicsunglass_desc",
                    "Honey-gold glass that grows where the Plains sun bakes the tar pits, a thread of " +
                    "black pitch caught inside. Fuling shamans carry shards of it in their totems. It " +
                    "stays warm in the hand long after dark." },

                // ---- the weapons ----
                { "item_magicsquitoneedlewand", "Squitoneedle Wand" },
                { "item_magicsquitoneedlewand_desc",
                    "A black-metal rod with a linen grip, tipped with a deathsquito's needle over a " +
                    "bead of Sunglass. Casts <color=yellow>Needle Volley</color>: three stingers in " +
                    "quick succession. Each hit leaves a foe more <color=yellow>Pierced</color>; at " +
                    "five stacks it bursts for heavy damage. One-handed. Elemental magic." },

                { "item_magickingbrandstaff", "Kingbrand Staff" },
                { "item_magickingbrandstaff_desc",
                    "Black metal dipped in tar, crowned like a fallen fuling king round a burning orb " +
                    "of Sunglass.\n" +
                    "<color=yellow>Primary, Pitch Geyser:</color> tar bursts out of the ground where " +
                    "you aim, gluing the foes there in place, and leaves a pool that slows. Any fire " +
                    "that touches the pool sets it ablaze.\n" +
                    "<color=yellow>Secondary, Brand of the Fallen King:</color> curse a foe. If it " +
                    "dies while branded, it bursts into a sun-flare that burns and blinds everything " +
                    "around it. Elemental and blood magic." },

                // ---- spells, status, and procs ----
                { "magic_spell_needlevolley",     "Needle Volley" },
                { "magic_spell_pitchgeyser",      "Pitch Geyser" },
                { "magic_spell_kingbrand",        "Brand of the Fallen King" },
                { "magic_brand_nofoe",            "No foe to brand" },
                { "se_magicpitchglued",           "Glued in tar" },
                { "se_magicpitchglued_tooltip",   "Stuck fast in pitch." },
                { "se_magicpitchslow",            "Tarred" },
                { "se_magicpitchslow_tooltip",    "Wading through pitch: slower." },
                { "se_magicsunblind",             "Sun-blind" },
                { "se_magicsunblind_tooltip",     "Dazzled by a sun-flare: can't see to fight." },

                // ---- the transmog set ----
                { "item_magicsunscorchedhood",    "Sunscorched Hood" },
                { "item_magicsunscorchedhood_desc",
                    "A deep hood of sun-bleached linen, a fuling shaman's half mask of black metal at " +
                    "the brow and a disc of Sunglass that catches the light." },
                { "item_magicsunscorchedrobe",    "Sunscorched Robe" },
                { "item_magicsunscorchedrobe_desc",
                    "Layered linen in wheat and gold over a lox-hide mantle, its clasps and trim of " +
                    "black metal, Sunglass beads sewn along the hem." },
                { "item_magicsunscorchedleggings", "Sunscorched Leggings" },
                { "item_magicsunscorchedleggings_desc",
                    "Linen trousers bound with lox-hide bands, black-metal plates over the shins, made " +
                    "for long days on the golden fields." },
                { "se_magicsunsworn",             "Sunsworn" },
                { "se_magicsunsworn_tooltip",
                    "Deathsquito stings deal half damage.\n" +
                    "Eitr regen +15%, and +20% more outdoors in daylight.\n" +
                    "The air shimmers with heat around you." },

                // ---- the food ----
                { "item_magiccloudberrysuntart",  "Cloudberry Sun Tart" },
                { "item_magiccloudberrysuntart_desc",
                    "A golden barley tart heaped with cloudberries and egg custard, dusted with ground " +
                    "Sunglass that glitters like sugar. Also gives <color=yellow>Sunlit</color> for 10 " +
                    "minutes." },
                { "se_magicsunlit",               "Sunlit" },
                { "se_magicsunlit_tooltip",       "Eitr regen +25%." },

                // ---- the Grimoire and pages ----
                { "item_magicgrimoire5",          "Sunscribed Ledger" },
                { "item_magicgrimoire5_desc",
                    "A spellbook bound in lox hide with black-metal corners, a Sunglass disc on the " +
                    "cover and Yagluth's fury bound in its spine. Worn in the utility slot: use a " +
                    "spell page while wearing it to inscribe that spell, then cast it with a wand or " +
                    "staff from this mod in hand. Holds three spells." },
                { "magic_grimoire5_passive",      "When one of your spells first hits, there is a 20% chance its eitr comes back." },
                { "magic_refund",                 "Sunscribed Ledger: eitr returned" },
                { "item_magicpagepitchgeyser",    "Spell page: Pitch Geyser" },
                { "item_magicpagepitchgeyser_desc",
                    "Use while wearing a Grimoire to inscribe Pitch Geyser in it." },
                { "item_magicpagekingbrand",      "Spell page: Brand of the Fallen King" },
                { "item_magicpagekingbrand_desc",
                    "Use while wearing a Grimoire to inscribe Brand of the Fallen King in it." },
            });
        }
    }
}
