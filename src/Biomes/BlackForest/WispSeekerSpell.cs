/*
 * Defines the Wisp Seeker spell. Its constructor sets id, name, skill, animation and default
 * costs, and the Cfg.Live callback in BlackForestSpells later replaces Eitr and GrimoireCooldown.
 * Cast plays the cast burst, spawns the seeker prefab along the aim, and passes caster, power and
 * aim to WispSeeker.Init.
 */
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest
{
    /// <summary>
    /// Wisp Seeker. Sends a homing wisp along the aim direction.
    /// </summary>
    internal class WispSeekerSpell : Spell
    {
        public WispSeekerSpell()
        {
            Id = "blackforest_wispseeker";
            Name = "$magic_spell_wispseeker";
            Eitr = 9f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 2.5f;
        }

        public override void Cast(CastContext ctx)
        {
            // The burst and the projectile share the same origin and aim rotation.
            SpellFx.Burst("wispseeker_cast", ctx.Origin, Quaternion.LookRotation(ctx.Aim), 1f, 1.2f);
            var seeker = Object.Instantiate(BlackForestSpells.SeekerPrefab, ctx.Origin, Quaternion.LookRotation(ctx.Aim));
            // The last three arguments to Init are passed as null, null and 0.
            seeker.GetComponent<WispSeeker>().Init(ctx.Caster, ctx.Power, ctx.Aim, null, null, 0f);
        }
    }
}
