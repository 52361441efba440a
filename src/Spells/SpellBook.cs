using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Spells;

/// <summary>Every spell by id, and the spells bound to the mod's weapons (keyed by the item's shared name).</summary>
internal static class SpellBook
{
    private static readonly Dictionary<string, Spell> ById = new();
    // [primary id, secondary id]; either may be null.
    private static readonly Dictionary<string, string[]> Bound = new();
    private static readonly HashSet<string> Wands = new();

    /// <summary>Raised for every cast, weapon or Grimoire, before the spell runs: (caster, spell, origin).</summary>
    public static event Action<Humanoid, Spell, Vector3> OnCast;

    public static int Count => ById.Count;

    public static void Add(Spell s)
    {
        if (s == null || string.IsNullOrEmpty(s.Id)) return;
        if (ById.ContainsKey(s.Id)) Log.Warn("spell " + s.Id + " added twice; the last one is kept");
        ById[s.Id] = s;
    }

    public static Spell Get(string id) => id != null && ById.TryGetValue(id, out var s) ? s : null;

    public static void Bind(string sharedName, string primaryId, string secondaryId = null)
    {
        if (!string.IsNullOrEmpty(sharedName)) Bound[sharedName] = new[] { primaryId, secondaryId };
    }

    public static void MarkWand(string sharedName)
    {
        if (!string.IsNullOrEmpty(sharedName)) Wands.Add(sharedName);
    }

    public static bool IsWand(ItemDrop.ItemData w) => w?.m_shared != null && Wands.Contains(w.m_shared.m_name);

    /// <summary>A marked wand, or any weapon with a bound spell.</summary>
    public static bool IsMagicWeapon(ItemDrop.ItemData w) =>
        w?.m_shared != null && (Wands.Contains(w.m_shared.m_name) || Bound.ContainsKey(w.m_shared.m_name));

    public static Spell ForWeapon(ItemDrop.ItemData w, bool secondary) =>
        w?.m_shared != null && Bound.TryGetValue(w.m_shared.m_name, out var ids) ? Get(ids[secondary ? 1 : 0]) : null;

    /// <summary>Skill and weapon-quality power (Balance.Power).</summary>
    public static float PowerFor(Character caster, Skills.SkillType skill, ItemDrop.ItemData weapon) =>
        Balance.Power(caster, skill, weapon);

    internal static void RaiseCast(Humanoid caster, Spell spell, Vector3 origin)
    {
        if (OnCast == null) return;
        // One failing handler does not keep the others from hearing of the cast.
        foreach (Action<Humanoid, Spell, Vector3> h in OnCast.GetInvocationList())
        {
            try { h(caster, spell, origin); }
            catch (Exception e) { Log.WarnOnce("oncast:" + h.Method.Name, "cast handler " + h.Method.Name + ": " + e.Message); }
        }
    }
}
