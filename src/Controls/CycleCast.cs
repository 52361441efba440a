using System.Collections.Generic;
using HarmonyLib;
using TelneNia.Grimoire;
using TelneNia.Spells;

namespace TelneNia.Controls;

/// <summary>
/// The Cycle scheme: the CycleSpell key (and CycleSpellBack) switches the active spell between the
/// held weapon's primary, its secondary and each spell inscribed in the worn Grimoire; a left click
/// casts the active one. The active option is kept per weapon (by item name).
/// </summary>
internal static class CycleCast
{
    public enum Kind
    {
        Primary,
        Secondary,
        Grimoire,
    }

    public class Option
    {
        public Kind Kind;
        /// <summary>Null for a weapon attack with no bound spell (the Dawnfeather's dart).</summary>
        public Spell Spell;
        /// <summary>A text token.</summary>
        public string Name;
        /// <summary>The Grimoire slot of a Grimoire option.</summary>
        public int Slot;
    }

    private const string DawnfeatherName = "$item_magicdawnfeatherwand";
    private static readonly Dictionary<string, int> ActiveByWeapon = new();

    public static bool Enabled => MagicPlugin.Scheme != null && MagicPlugin.Scheme.Value == MagicPlugin.ControlScheme.Cycle;

    /// <summary>Empty unless a wand or staff from this mod is held.</summary>
    public static List<Option> Options(Player p, out ItemDrop.ItemData weapon)
    {
        var list = new List<Option>();
        weapon = p != null ? p.GetCurrentWeapon() : null;
        if (!SpellBook.IsMagicWeapon(weapon)) return list;

        Spell primary = SpellBook.ForWeapon(weapon, false);
        list.Add(new Option
        {
            Kind = Kind.Primary,
            Spell = primary,
            Name = primary != null ? primary.Name
                : weapon.m_shared.m_name == DawnfeatherName ? "$magic_spell_brambledart" : weapon.m_shared.m_name,
        });
        Spell secondary = SpellBook.ForWeapon(weapon, true);
        if (secondary != null) list.Add(new Option { Kind = Kind.Secondary, Spell = secondary, Name = secondary.Name });

        List<string> inscribed = GrimoireBook.Inscribed(GrimoireBook.Equipped(p));
        for (int i = 0; i < inscribed.Count; i++)
        {
            Spell s = SpellBook.Get(inscribed[i]);
            if (s != null) list.Add(new Option { Kind = Kind.Grimoire, Spell = s, Name = s.Name, Slot = i });
        }
        return list;
    }

    /// <summary>The index of the active option; the primary until switched.</summary>
    public static int Active(List<Option> opts, ItemDrop.ItemData weapon)
    {
        if (opts == null || opts.Count == 0 || weapon?.m_shared == null) return 0;
        return ActiveByWeapon.TryGetValue(weapon.m_shared.m_name, out int i) && i >= 0 && i < opts.Count ? i : 0;
    }

    public static void Update()
    {
        Player p = Player.m_localPlayer;
        if (!Enabled || p == null || p.IsDead() || GrimoireBook.UiBlocks()) return;
        List<Option> opts = Options(p, out ItemDrop.ItemData weapon);
        if (opts.Count == 0) return;
        int active = Active(opts, weapon);

        int step = MagicPlugin.CycleKey != null && Keys.Down(MagicPlugin.CycleKey.Value) ? 1
            : MagicPlugin.CycleBackKey != null && Keys.Down(MagicPlugin.CycleBackKey.Value) ? -1 : 0;
        if (step != 0)
        {
            if (opts.Count == 1) { p.Message(MessageHud.MessageType.Center, "$magic_cycle_only"); return; }
            active = (active + step + opts.Count) % opts.Count;
            ActiveByWeapon[weapon.m_shared.m_name] = active;
            // The book keeps the choice too, for the Direct scheme's cast key.
            if (opts[active].Kind == Kind.Grimoire) GrimoireBook.SetSelected(GrimoireBook.Equipped(p), opts[active].Slot);
            p.Message(MessageHud.MessageType.TopLeft, "$magic_cycle_active: " + opts[active].Name);
        }

        // The primary is the game's own attack; the others are cast here, while the game's
        // primary start is refused below.
        Option o = opts[active];
        if (o.Kind == Kind.Secondary)
        {
            // Held like the game's attack: the next cast starts when the last one ends.
            if (ZInput.GetButton("Attack")) p.StartAttack(null, true);
        }
        else if (o.Kind == Kind.Grimoire && ZInput.GetButtonDown("Attack"))
        {
            GrimoireBook.CastFromCycle(p, o.Slot);
        }
    }

    /// <summary>True while the held weapon's active option is not its primary.</summary>
    private static bool PrimaryAside(Player p)
    {
        if (!Enabled || p == null) return false;
        List<Option> opts = Options(p, out ItemDrop.ItemData weapon);
        return opts.Count > 1 && opts[Active(opts, weapon)].Kind != Kind.Primary;
    }

    // A left click on a secondary or Grimoire option must not also swing the primary.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class HoldPrimary
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (secondaryAttack || __instance != Player.m_localPlayer || !PrimaryAside((Player)__instance)) return true;
            __result = false;
            return false;
        }
    }
}
