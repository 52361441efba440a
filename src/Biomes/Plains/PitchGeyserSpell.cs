/*
 * Erupts pitch at the aimed spot, snapped to a nearby or sighted foe and set on the floor. It hits
 * foes within the radius with blunt and poison damage and glues them, using a separate glue for
 * bosses. When a pool duration is configured it then leaves a PitchPool there, carrying the caster
 * and power on.
 */
using HarmonyLib;
using UnityEngine;
using TelneNia.Biomes.BlackForest;
using TelneNia.Biomes.Swamp;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;

namespace TelneNia.Biomes.Plains
{
    internal class PitchGeyserSpell : Spell
    {
        public PitchGeyserSpell()
        {
            Id = "plains_pitchgeyser";
            Name = "$magic_spell_pitchgeyser";
            Eitr = 40f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 10f;
        }

        public override void Cast(CastContext ctx)
        {
            Humanoid caster = ctx.Caster;
            SpellFx.Burst("pitchgeyser_cast", ctx.Origin, Quaternion.LookRotation(ctx.Aim), 1f, 1.5f);

            // It lands where the caster looks, snapped to a foe near that spot.
            // A man dead on their aim still gets it.
            float range = PlainsConfig.GeyserRange.Value;
            Vector3 eye = caster.GetEyePoint();
            Vector3 dir = ctx.Aim;
            // The spot is the first solid hit along the aim, or, with nothing in range, the floor
            // near the point at full range.
            Vector3 spot = Physics.Raycast(eye, dir, out RaycastHit sight, range, BlackForestSpells.SolidMask)
                ? sight.point
                : BlackForestSpells.Floor(eye + dir * range, 2f, 30f);

            // Any foe within snap distance plus 1 of the spot, in any direction.
            Character under = Combat.BestFoe(caster, spot, PlainsConfig.GeyserSnap.Value + 1f, null, 40f);
            Character close = Combat.BestFoe(caster, eye, range, dir, 4f);
            // A foe within 4 degrees of the aim and no farther than the spot plus 1 m replaces the
            // snapped one, so someone standing in the line of sight is chosen over one near a wall
            // behind them.
            if (close != null && Vector3.Angle(dir, close.GetCenterPoint() - eye) <= 4f
                && (close.transform.position - eye).magnitude <
                    (spot - eye).magnitude + 1f)
                under = close;

            if (under != null)
                spot = under.transform.position;

            spot = BlackForestSpells.Floor(spot, 1.5f, 6f);

            float power = ctx.Power;

            // The eruption itself: burst of pitch straight up out of the ground.
            SpellFx.Burst("pitchgeyser_erupt", spot, Quaternion.identity, 1f, 2f);

            float radius = PlainsConfig.GeyserRadius.Value;

            foreach (Character foe in Combat.FoesNear(caster, spot + Vector3.up, radius + 2f))
            {
                Vector3 d = foe.transform.position - spot;
                float up = d.y;
                d.y = 0f;
                // Horizontal reach is the radius plus the foe's own radius. Height is limited to 2
                // m below and 3 m above the spot, so anything on a ledge or in a pit is skipped.
                if (d.magnitude > radius + foe.GetRadius() || up < -2f || up > 3f)
                    continue;

                var dmg = new HitData.DamageTypes
                {
                    m_blunt = PlainsConfig.GeyserBlunt.Value * power,
                    m_poison = PlainsConfig.GeyserPoison.Value * power
                };
                Combat.Hit(caster, foe, dmg, foe.GetCenterPoint(), Vector3.up, 0f, 1.5f, Skills.SkillType.ElementalMagic);
                // Bosses get their own glue effect.
                PlainsSpells.Afflict(foe, foe.IsBoss() ? PlainsSpells.BossGlueHash : PlainsSpells.GlueHash);
            }

            // A pool duration of zero or less leaves only the blast.
            if (PlainsConfig.PoolDuration.Value <= 0f)
                return;   // nuke form: the blast and nothing else

            // Random yaw, so pools don't all face the same way.
            GameObject go = UnityEngine.Object.Instantiate(
                PlainsSpells.PoolPrefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

            PitchPool pool = go.GetComponent<PitchPool>();
            pool.Init(caster, power);
        }
    }
}
