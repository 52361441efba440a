using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Spells;

/// <summary>How the mod's spells find and hurt foes. A null caster is allowed everywhere.</summary>
internal static class Combat
{
    public delegate void HitModifier(Character caster, Character target, ref HitData.DamageTypes dmg, Skills.SkillType skill);

    /// <summary>Raised before every spell hit; handlers scale the damage through ref.</summary>
    public static event HitModifier BeforeSpellHit;
    /// <summary>Raised after every spell hit with the damage dealt.</summary>
    public static event Action<Character, Character, HitData.DamageTypes, Skills.SkillType> OnSpellHit;

    public static void Hit(Character caster, Character target, HitData.DamageTypes dmg, Vector3 point, Vector3 dir,
        float push, float stagger, Skills.SkillType skill)
    {
        if (target == null || target.IsDead()) return;
        BeforeSpellHit?.Invoke(caster, target, ref dmg, skill);
        HitData hit = new HitData
        {
            m_damage = dmg,
            m_point = point,
            // Push acts along dir, whatever its length.
            m_dir = dir.normalized,
            m_pushForce = push,
            m_staggerMultiplier = stagger,
            m_skill = skill,
        };
        if (caster != null) hit.SetAttacker(caster);
        target.Damage(hit);
        OnSpellHit?.Invoke(caster, target, dmg, skill);
    }

    /// <summary>
    /// Living foes of the caster within radius of center. A creature counts by the nearer of its
    /// feet and its centre, so tall foes are not missed by ground effects.
    /// </summary>
    public static Character[] FoesNear(Character caster, Vector3 center, float radius)
    {
        var res = new List<Character>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == caster || c.IsDead() || Dist(c, center) > radius || !IsFoe(caster, c)) continue;
            res.Add(c);
        }
        return res.ToArray();
    }

    /// <summary>
    /// The nearest foe within range; with a direction, only foes within coneDeg of it (seen from
    /// `from` to their centre) count, and the one closest to the aim line wins.
    /// </summary>
    public static Character BestFoe(Character caster, Vector3 from, float range, Vector3? dir, float coneDeg, Character ignore = null)
    {
        bool aimed = dir.HasValue && dir.Value.sqrMagnitude > 0.000001f;
        Character best = null;
        float bestScore = float.MaxValue;
        foreach (Character c in FoesNear(caster, from, range))
        {
            if (c == ignore) continue;
            float score = Dist(c, from);
            if (aimed)
            {
                Vector3 to = c.GetCenterPoint() - from;
                float angle = Vector3.Angle(dir.Value, to);
                if (angle > coneDeg) continue;
                // Distance from the aim line.
                score = to.magnitude * Mathf.Sin(angle * Mathf.Deg2Rad);
            }
            if (score < bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    /// <summary>The ground point under p, or p itself when the height is unknown.</summary>
    public static Vector3 Ground(Vector3 p)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h)) return new Vector3(p.x, h, p.z);
        return p;
    }

    private static float Dist(Character c, Vector3 p) =>
        Mathf.Min(Vector3.Distance(c.transform.position, p), Vector3.Distance(c.GetCenterPoint(), p));

    // Without a caster the spell is treated as a player's: creatures that are not tamed.
    private static bool IsFoe(Character caster, Character c) =>
        caster != null ? BaseAI.IsEnemy(caster, c) : !c.IsPlayer() && !c.IsTamed();
}
