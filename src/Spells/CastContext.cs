using UnityEngine;

namespace TelneNia.Spells;

/// <summary>What a spell is cast with. Built by SpellPatches for every cast, weapon or Grimoire.</summary>
internal class CastContext
{
    public Humanoid Caster;
    public Vector3 Origin;
    /// <summary>Unit direction of the aim.</summary>
    public Vector3 Aim;
    /// <summary>Horizontal unit direction of the aim; never zero.</summary>
    public Vector3 FlatAim;
    /// <summary>Skill/quality power times the balance damage factor of the spell.</summary>
    public float Power;
}
