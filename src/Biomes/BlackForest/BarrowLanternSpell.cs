using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest;

/// <summary>
/// Barrowlantern: a wood-fire lantern planted where the cast lands. One per caster, replacing the last
/// rather than stacking.
/// </summary>
internal class BarrowLanternSpell : Spell
{
    /// <summary>Registers metadata: 35 Eitr, Elemental, 20s grimoire cooldown.</summary>
    public BarrowLanternSpell()
    {
        Id = "blackforest_barrowlantern";
        Name = "$magic_spell_barrowlantern";
        Eitr = 35f;
        Skill = Skills.SkillType.ElementalMagic;
        Animation = "staff_fireball";
        GrimoireCooldown = 20f;
    }

    /// <summary>Plants the lantern on solid ground ahead via raycast, after <see cref="BarrowLanternObject.ReplaceOld"/> frees the last.</summary>
    public override void Cast(CastContext ctx)
    {
        var eye = ctx.Caster.GetEyePoint();
        // A hit within 16 m is pulled back 0.5 m toward the caster so the lantern stands in front
        // of the surface. A miss places it 10 m along the aim.
        Vector3 at = Physics.Raycast(eye, ctx.Aim, out RaycastHit hit, 16f, BlackForestSpells.SolidMask)
            ? hit.point - ctx.Aim * 0.5f
            : eye + ctx.Aim * 10f;
        at = BlackForestSpells.Floor(at, 1f, 30f);
        // This must run before Init, which points the caster's entry at the new lantern.
        BarrowLanternObject.ReplaceOld(ctx.Caster);
        // The plant burst is scaled so a 6 m radius gives size 1.
        SpellFx.Burst("barrowlantern_plant", at, Quaternion.identity, BarrowLanternObject.Radius / 6f, 2f);
        var go = Object.Instantiate(BlackForestSpells.LanternPrefab, at, Quaternion.identity);
        var obj = go.GetComponent<BarrowLanternObject>();
        obj.Init(ctx.Caster, ctx.Power);
    }
}
