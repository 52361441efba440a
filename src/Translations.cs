/*
 * Adds the mod's English strings to the localization object Jotunn provides. Add fetches that
 * object on its first call and keeps it, so any number of calls, from here or from elsewhere, add
 * to the same set. Register is called once from the plugin's Awake and adds the shared interface
 * texts, such as the spell wheel, HUD and Grimoire messages.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace TelneNia;

/// <summary>The mod's English texts, registered with Jotunn's localization.</summary>
internal static class Translations
{
    private static CustomLocalization _loc;

    public static void Add(Dictionary<string, string> english)
    {
        // Fetched lazily so it exists whichever caller adds texts first.
        if (_loc == null) _loc = LocalizationManager.Instance.GetLocalization();
        _loc.AddTranslation("English", english);
    }

    /// <summary>
    /// Holds the messages for casting, the spell wheel and panel, spell cycling and inscribing
    /// pages in a Grimoire.
    /// </summary>
    public static void Register()
    {
        Add(new Dictionary<string, string>
        {
            { "magic_need_wand", "Hold a wand or staff from this mod to cast from the Grimoire." },
            { "magic_need_grimoire_worn", "Wear a Grimoire to cast inscribed spells." },
            { "magic_selected", "Grimoire spell" },
            { "magic_wheel_title", "Choose a spell" },
            { "magic_wheel_hint", "Move the mouse toward a spell, then let go" },
            { "magic_grimoire_hint", "Tap to cast the selected spell, hold to choose" },
            { "magic_hud_eitr", "eitr" },
            { "magic_hud_free", "free cast" },
            { "magic_hud_selected", "selected" },
            { "magic_cycle_only", "This weapon has one spell. Inscribe a page in a Grimoire to add more." },
            { "magic_cycle_active", "Active spell" },
            { "magic_cycle_hint", "next spell" },
            { "magic_cycle_grimoire", "Grimoire" },
            { "magic_need_grimoire", "You need a Grimoire in your utility slot to inscribe this page." },
            { "magic_no_inscribed", "Nothing is inscribed in your Grimoire yet. Use a spell page to inscribe one." },
            { "magic_inscribed", "Inscribed in your Grimoire" },
            { "magic_replaced", "replaced" },
            { "magic_not_enough_eitr", "Not enough eitr" },
            { "magic_cooldown", "Not ready yet" },
            { "magic_grimoire_slots", "Spell slots" },
            { "magic_grimoire_inscribed", "Inscribed" },
            { "magic_grimoire_empty", "(empty)" },
            { "magic_grimoire_castkey", "Cast inscribed spell" },
            { "magic_freecast", "Barkbound Folio: that spell cost no eitr" },
            { "magic_killheal", "Bonewrit Codex" },
        });
    }
}
