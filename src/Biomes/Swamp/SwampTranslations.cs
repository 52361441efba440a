/*
 * Registers the English display strings for the swamp items, spells, status effects and grimoire
 * pages through Translations.Add. The keys leave off the "$" that code uses when it refers to
 * them. For example, GraveTideSpell's Name "$magic_spell_gravetide" finds its text under
 * "magic_spell_gravetide".
 */
using System.Collections.Generic;

namespace TelneNia.Biomes.Swamp
{
    internal static class SwampTranslations
    {
        /// <summary>
        /// Register makes a single Add call with one dictionary. It holds no other logic.
        /// </summary>
        public static void Register()
        {
            // Entries come in name and _desc pairs for items, and name and _tooltip pairs for
            // status effects, plus bare magic_spell_ names. Values use <color=yellow> rich-text
            // tags and \n line breaks. The figures written here, such as 20 seconds, every second
            // and a half, 15%, 18%, +5 and 10 minutes, are literal text. None of them is read from
            // SwampConfig, while Rot Bloom's behaviour reads BloomDuration and BloomInterval, so
            // changing those settings leaves this text as it is. The Siphon Tether text says eitr
            // is paid every second, while the code charges TetherEitrPerSecond times TetherTick on
            // each tick.
            Translations.Add(new Dictionary<string, string>
            {
                ["item_magicmireglass"] = "Mireglass",
                ["item_magicmireglass_desc"] = "Cloudy green glass that forms where bog water seeps through old bone and buried roots. It hums faintly, like something breathing under the mud.",

                ["item_magicleechfangwand"] = "Leechfang Wand",
                ["item_magicleechfangwand_desc"] = "A crooked rod of ancient bark lashed with withered bone, ringed with leech fangs round a shard of Mireglass that pulses like a heartbeat. Casts <color=yellow>Siphon Tether</color>: hold the attack button to bind a blood tether to the foe you aim at and drain its life into yours, paying eitr every second. The tether snaps if the foe gets too far or out of sight. One-handed. Blood magic.",

                ["item_magicbogtidestaff"] = "Bogtide Staff",
                ["item_magicbogtidestaff_desc"] = "Ancient bark and withered bone bound with ooze-soaked cord, a lump of Mireglass weeping black water at its head.\n<color=yellow>Primary, Grave Tide:</color> sweep a wave of black bog water forward that shoves foes away and leaves them Soaked (wet and slowed).\n<color=yellow>Secondary, Rot Bloom:</color> raise a putrid flower totem for 20 seconds; its vines lash out every second and a half, dragging nearby foes in, each pull in a row staggering them harder, and draw the poison out of you and your allies. Elemental and blood magic.",

                ["magic_spell_siphontether"] = "Siphon Tether",
                ["magic_spell_gravetide"]    = "Grave Tide",
                ["magic_spell_rotbloom"]     = "Rot Bloom",
                ["se_magicsoaked"]           = "Soaked",
                ["se_magicsoaked_tooltip"]   = "Black bog water drags at every step.",

                ["item_magicmireboundhood"] = "Mirebound Cowl",
                ["item_magicmireboundhood_desc"] = "A deep cowl of root fibre soaked black in guck, bound shut round the head with braided root cord. Finger bones knotted into the cords click softly, and shards of Mireglass weep at the temples like blisters.",
                ["item_magicmireboundtunic"] = "Mirebound Shroud",
                ["item_magicmireboundtunic_desc"] = "A drowned seer's shroud: long sheets of guck-blackened root fibre, wound round the body and bound tight with crossing root cords. Bone charms and Mireglass shards hang from the knots, and ooze still beads along the hem.",
                ["item_magicmireboundleggings"] = "Mirebound Wraps",
                ["item_magicmireboundleggings_desc"] = "Root-fibre bindings wound from hip to heel and lashed with braided cord, guck-dark charms at the knees and Mireglass shards set in the knots. The feet are wrapped like a bog body's.",
                ["se_magicmirebound"] = "Bog-blooded",
                ["se_magicmirebound_tooltip"] = "Resistant to poison.\nYour blood magic spells heal you for 15% of their damage.\nBeing wet never slows your eitr regen.\nEitr regen +18%.",

                ["item_magicmireturnipbrew"]      = "Mire Turnip Brew",
                ["item_magicmireturnipbrew_desc"] = "Turnips stewed down with ooze, a bloodbag and a sliver of Mireglass. Thick, dark and faintly warm; the eitr settles in slowly and stays. Also gives <color=yellow>Leechblood</color> for 10 minutes.",
                ["se_magicleechblood"]             = "Leechblood",
                ["se_magicleechblood_tooltip"]     = "Blood magic +5.\nEitr regen +15%.",

                ["item_magicgrimoire3"] = "Bonewrit Codex",
                ["item_magicgrimoire3_desc"] = "A spellbook with ancient-bark boards, a spine of withered bone and bone-capped corners, a Mireglass eye set in the cover. Bonemass's rot is bound in its pages. Worn in the utility slot: use a spell page while wearing it to inscribe that spell, then cast it with a wand or staff from this mod in hand. Holds two spells.",
                ["magic_grimoire3_passive"] = "When one of your spells kills a foe, you heal a little.",
                ["item_magicpagegravetide"] = "Spell page: Grave Tide",
                ["item_magicpagegravetide_desc"] = "Use while wearing a Grimoire to inscribe Grave Tide in it.",
                ["item_magicpagerotbloom"] = "Spell page: Rot Bloom",
                ["item_magicpagerotbloom_desc"] = "Use while wearing a Grimoire to inscribe Rot Bloom in it."
            });
        }
    }
}
