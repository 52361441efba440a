/*
 * Registers English display text for the Mountain content: the Skyfrost shard, Wolfcall Wand,
 * Golemheart Staff, Peakhowl armour, chowder, Frostclasp Tome, spell pages, spells and status
 * effects. Other code refers to these keys with a "$" prefix, as the spells' Name fields do.
 */
using System.Collections.Generic;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>
    /// Holds no state; Register is its only member.
    /// </summary>
    internal static class MountainTranslations
    {
        /// <summary>
        /// A single dictionary goes to Translations.Add. Keys ending in "_desc" or "_tooltip" pair
        /// with the key of the same stem. Values may use Unity rich-text colour tags and "\n" line
        /// breaks. The percentages and durations in tooltips are plain text; nothing here links
        /// them to the numbers the effects actually use.
        /// </summary>
        public static void Register() => Translations.Add(new Dictionary<string, string>
        {
            { "item_magicskyfrostshard", "Skyfrost Shard" },
            { "item_magicskyfrostshard_desc", "Pale blue crystal that grows where the mountain's silver and obsidian meet the wind. Stone golems carry it in their bodies; hold it up and it rings faintly, like a far-off howl." },
            { "item_magicwolfcallwand", "Wolfcall Wand" },
            { "item_magicwolfcallwand_desc", "A silver rod with a wolf-pelt grip, its Skyfrost tip ringed with wolf fangs. Casts <color=yellow>Spirit Howl</color>: a spectral wolf runs out along your aim, biting and staggering the first few foes it passes, then fades into the wind. One-handed. Blood magic." },
            { "item_magicgolemheartstaff", "Golemheart Staff" },
            { "item_magicgolemheartstaff_desc", "Obsidian bound in silver, a golem's heart of crystal and Skyfrost caged at its head, veined with frost.\n<color=yellow>Primary, Crystal Bastion:</color> raise a short wall of crystal in front of you that stops foes and projectiles for a few seconds, then shatters outward into everything before it.\n<color=yellow>Secondary, Gale Step:</color> a burst of mountain wind throws you backward and blows the foes in front of you away. Elemental magic." },
            { "magic_spell_spirithowl", "Spirit Howl" },
            { "magic_spell_crystalbastion", "Crystal Bastion" },
            { "magic_spell_galestep", "Gale Step" },
            { "se_magicgalestep", "Gale Step" },
            { "se_magicgalestep_tooltip", "Carried by the wind: no fall damage until you land." },
            { "item_magicpeakhowlhood", "Peakhowl Hood" },
            { "item_magicpeakhowlhood_desc", "A close hood of slate-blue wool rimmed in cream wolf fur, a frost sigil stitched in silver thread above the brow." },
            { "item_magicpeakhowltunic", "Peakhowl Robe" },
            { "item_magicpeakhowltunic_desc", "A long robe of slate-blue wool with a wolf-fur collar and hem, wide bell sleeves cuffed in fur, and a Skyfrost clasp on silver chains at the throat." },
            { "item_magicpeakhowlleggings", "Peakhowl Leggings" },
            { "item_magicpeakhowlleggings_desc", "Wool trousers worked with silver thread, tucked into tall wolf-leather boot wraps laced to the knee and cuffed in fur." },
            { "se_magicpeakhowl", "Packbound" },
            { "se_magicpeakhowl_tooltip", "Resistant to frost.\nSpells cast at full health deal 20% more damage.\nWhen you kill a foe, you howl: you and the players near you run faster for a few seconds.\nEitr regen +20%." },
            { "se_magicpackhowl", "Pack Howl" },
            { "se_magicpackhowl_tooltip", "The pack runs together. Movement speed +15%." },
            { "item_magicskyfrostchowder", "Skyfrost Onion Chowder" },
            { "item_magicskyfrostchowder_desc", "Onions and wolf meat simmered with a drake's freeze gland and a pinch of ground Skyfrost. It tastes of snow and woodsmoke, and the eitr in it runs deep. Also gives <color=yellow>Skywarmth</color> for 10 minutes." },
            { "se_magicskywarmth", "Skywarmth" },
            { "se_magicskywarmth_tooltip", "Eitr regen +20%.\nStamina regen +15%." },
            { "item_magicgrimoire4", "Frostclasp Tome" },
            { "item_magicgrimoire4_desc", "A spellbook with wolf-pelt boards, silver clasps and corners and a Skyfrost Shard set in the cover. Moder's cold is bound in its spine. Worn in the utility slot: use a spell page while wearing it to inscribe that spell, then cast it with a wand or staff from this mod in hand. Holds two spells." },
            { "magic_grimoire4_passive", "Casting with this mod's wands and staffs doesn't slow your movement." },
            { "item_magicpagecrystalbastion", "Spell page: Crystal Bastion" },
            { "item_magicpagecrystalbastion_desc", "Use while wearing a Grimoire to inscribe Crystal Bastion in it." },
            { "item_magicpagegalestep", "Spell page: Gale Step" },
            { "item_magicpagegalestep_desc", "Use while wearing a Grimoire to inscribe Gale Step in it." },
        });
    }
}
