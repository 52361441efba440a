/*
 * Casts Siphon Tether. If the caster is not already channeling one, it plays a cast burst and
 * picks a target among the foes within range. The target must sit inside the aim cone and in clear
 * sight. It then spawns a tether object bound to the caster, the victim and the cast power. With
 * no valid foe, it plays a snap burst 1.5 m ahead instead. Range and cone are read from
 * SwampConfig on every cast.
 */
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Swamp
{
    /// <summary>
    /// Siphon Tether: aims at a foe, holds a visible line, and drains its health into yours while it lasts.
    /// </summary>
    internal class SiphonTetherSpell : Spell
    {
        public SiphonTetherSpell()
        {
            Id = "swamp_siphontether";
            Name = "$magic_spell_siphontether";
            Eitr = 6;
            Skill = Skills.SkillType.BloodMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 2f;
        }

        public override void Cast(CastContext ctx)
        {
            if (SiphonTetherObject.Channeling(ctx.Caster)) return;

            SpellFx.Burst("siphontether_cast", ctx.Origin, Quaternion.LookRotation(ctx.Aim));

            Character victim = Pick(ctx);
            if (victim == null)
            {
                SpellFx.Burst("siphontether_snap", ctx.Origin + ctx.Aim * 1.5f, Quaternion.LookRotation(ctx.Aim), 0.6f);
                return;
            }

            Object.Instantiate(SwampSpells.TetherPrefab, ctx.Caster.transform.position, Quaternion.identity)
                .GetComponent<SiphonTetherObject>().Init(ctx.Caster, victim, ctx.Power);
        }

        private static Character Pick(CastContext ctx)
        {
            Vector3 eye = ctx.Caster.GetEyePoint();
            Character best = null;
            float bestScore = float.MaxValue;
            float coneDeg = SwampConfig.TetherCone.Value;

            foreach (Character c in Combat.FoesNear(ctx.Caster, eye, SwampConfig.TetherRange.Value))
            {
                Vector3 to = c.GetCenterPoint() - eye;
                float angle = Vector3.Angle(ctx.Aim, to);
                if (angle > coneDeg || !SwampSpells.Sees(eye, c.GetCenterPoint())) continue;
                // Prefer foes straight ahead, then nearer ones.
                float score = angle + to.magnitude * 0.5f;
                // Example: a foe 10° off aim at 12 m scores 10 + 6 = 16, and one 2° off at 20 m
                // scores 2 + 10 = 12, so the farther but straighter foe wins. On equal scores the
                // foe found first stays picked.
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }
    }
}
