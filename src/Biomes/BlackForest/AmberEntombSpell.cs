using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest;

/// <summary>
/// Amber Entomb: a heavy ball of fossil resin. On impact whatever it strikes is bound in amber — bosses
/// and players cannot be entombed, so they are slowed instead.
/// </summary>
internal class AmberEntombSpell : Spell
{
    /// <summary>Registers metadata: 28 Eitr, Blood, 8s cooldown.</summary>
    public AmberEntombSpell()
    {
        Id = "blackforest_amberentomb";
        Name = "$magic_spell_amberentomb";
        Eitr = 28f;
        Skill = Skills.SkillType.BloodMagic;
        Animation = "staff_fireball";
        GrimoireCooldown = 8f;
    }

    /// <summary>Spawns AmberGlob along the aim.</summary>
    public override void Cast(CastContext ctx)
    {
        SpellFx.Burst("amberentomb_cast", ctx.Origin, Quaternion.LookRotation(ctx.Aim), 1f, 1.5f);
        var go = Object.Instantiate(BlackForestSpells.GlobPrefab, ctx.Origin, Quaternion.LookRotation(ctx.Aim));
        go.GetComponent<AmberGlob>().Init(ctx.Caster, ctx.Power, ctx.Aim);
    }

    /// <summary>Bosses and players cannot be entombed — they get the slow instead.</summary>
    public static void Apply(Character caster, Character target, float power)
    {
        if (target == null || target.IsDead()) return;
        // Players are handled like bosses here and only get slowed.
        bool boss = target.IsBoss() || target.IsPlayer();
        // Power travels in the skill-level argument, which SE_AmberEntomb.SetLevel reads back as
        // its Power.
        target.GetSEMan().AddStatusEffect(boss ? BlackForestSpells.SlowHash : BlackForestSpells.EntombHash,
            true, 0, power);
    }
}
