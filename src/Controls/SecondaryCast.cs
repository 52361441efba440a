using TelneNia.Grimoire;
using TelneNia.Spells;

namespace TelneNia.Controls;

/// <summary>
/// While the SecondaryCast key is held with a staff from this mod that carries a secondary spell,
/// the staff's secondary attack starts (again as soon as the last one ends). Runs under both
/// schemes: the setting's own text names none, and None turns it off.
/// </summary>
internal static class SecondaryCast
{
    public static void Update()
    {
        var key = MagicPlugin.SecondaryCastKey;
        Player p = Player.m_localPlayer;
        if (key == null || p == null || !Keys.Held(key.Value)) return;
        if (p.IsDead() || p.InPlaceMode() || GrimoireBook.UiBlocks()) return;
        if (SpellBook.ForWeapon(p.GetCurrentWeapon(), true) == null) return;
        // The game refuses the start while an attack runs, so holding repeats the cast.
        p.StartAttack(null, true);
    }
}
