/*
 * Casting strikes foes in a short cone ahead with blunt damage and a push. Then, unless the caster
 * is swimming or attached, it adds the status effect named by GaleHash and force-jumps the caster
 * backward and up. SE_GaleStep zeroes fall damage while active and expires itself once its holder
 * is on the ground.
 */
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>A gust that buffets what stands before you and hops you back, unless you are swimming or attached.</summary>
    internal class GaleStepSpell : Spell
    {
        public GaleStepSpell()
        {
            Id = "mountain_galestep";
            Name = "$magic_spell_galestep";
            Eitr = 25f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 6f;
        }

        public override void Cast(CastContext ctx)
        {
            Humanoid caster = ctx.Caster;
            Vector3 dir = ctx.FlatAim;
            Vector3 pos = caster.transform.position;
            SpellFx.Burst("galestep_cast", pos, Quaternion.LookRotation(dir), 1f, 1.8f);

            float range = MountainConfig.GaleRange.Value;
            float half = MountainConfig.GaleCone.Value;
            Vector3 source = caster.GetEyePoint();
            foreach (Character foe in Spells.Combat.FoesNear(caster, pos + dir * (range * 0.5f) + Vector3.up, range * 0.5f + 2f))
            {
                Vector3 toFoe = foe.transform.position - pos;
                toFoe.y = 0f;
                // Foes count if their horizontal distance is within range plus their radius. Those
                // at the caster's own spot are skipped because they have no direction.
                if (toFoe.magnitude > range + foe.GetRadius()) continue;
                if (toFoe.magnitude < 0.01f) continue;
                // Right next to you always counts; the wind reaches further ahead.
                if (Vector3.Angle(dir, toFoe) > half && toFoe.magnitude > foe.GetRadius() + 0.8f) continue;
                Vector3 target = foe.GetCenterPoint();
                if (!MountainSpells.Sees(source, target)) continue;

                // The push is 70% away from the caster and 30% along the aim, then lifted by 0.25
                // after normalising.
                Vector3 push = toFoe.normalized * 0.7f + dir * 0.3f;
                Vector3 pushDir = push.normalized + Vector3.up * 0.25f;
                HitData.DamageTypes dmg = new HitData.DamageTypes();
                dmg.m_blunt = MountainConfig.GaleBlunt.Value * ctx.Power;
                Spells.Combat.Hit(caster, foe, dmg, target, pushDir,
                    MountainConfig.GalePush.Value, MountainConfig.GaleStagger.Value,
                    Skills.SkillType.ElementalMagic);
                SpellFx.Burst("galestep_hit", target, Quaternion.LookRotation(toFoe), 1f, 1.2f);
            }

            // Foes are still hit while swimming or attached; only the hop is skipped.
            if (caster.IsSwimming()) return;
            if (caster is Player pc && pc.IsAttached()) return;

            caster.GetSEMan().AddStatusEffect(MountainSpells.GaleHash, true);
            caster.ForceJump(-dir * MountainConfig.GaleBack.Value +
                             Vector3.up * MountainConfig.GaleUp.Value);
            SpellFx.Burst("galestep_trail", pos, Quaternion.LookRotation(-dir), 1f, 0.8f, caster);
        }
    }

    /// <summary>Mid-air only: clears the moment you land, so the no-fall-damage grace never lingers.</summary>
    internal class SE_GaleStep : StatusEffect
    {
        /// <summary>
        /// The 0.35 s wait lets the caster leave the ground before landing is tested. Setting
        /// m_time past m_ttl runs the effect out.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // A short hop shouldn't swallow a later fall.
            if (m_character != null && m_time > 0.35f && m_character.IsOnGround())
                m_time = m_ttl + 0.01f;
        }

        public override void ModifyFallDamage(float baseDamage, ref float damage)
        {
            // Every fall damage taken while the effect lasts becomes zero.
            damage = 0f;
        }
    }
}
