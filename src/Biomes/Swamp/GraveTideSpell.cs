/*
 * Sweeps a wave forward from the caster and soaks every foe it reaches. Cast plays the cast and
 * wave effects, then spawns a GraveTideFront on a new local GameObject. Each frame, the front
 * moves its leading edge along the flat aim over Travel seconds. It tests nearby foes against a
 * strip of configured width and hits each one once. Soak applies the Soaked effect and, when
 * configured, Wet. SE_Soaked keeps a dripping effect attached for as long as the status lasts.
 */
using System.Collections.Generic;
using UnityEngine;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;

namespace TelneNia.Biomes.Swamp
{
    // Staff primary: a sweep of black water. A leading front advances over a
    // fixed travel time and every foe the front reaches takes the hit and is
    // soaked at that moment.
    internal class GraveTideSpell : Spell
    {
        public GraveTideSpell()
        {
            Id = "swamp_gravetide";
            Name = "$magic_spell_gravetide";
            Eitr = 30f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 8f;
        }

        public override void Cast(CastContext ctx)
        {
            Transform t = ctx.Caster.transform;
            Vector3 origin = t.position;
            Vector3 dir = ctx.FlatAim;
            Quaternion rot = Quaternion.LookRotation(dir);
            float range = SwampConfig.TideRange.Value;

            SpellFx.Burst("gravetide_cast", origin, rot, 1f, 1.5f);
            // The wave effect scales with range over 8, so a range of 16 plays it at scale 2.
            SpellFx.Burst("gravetide_wave", origin, rot, range / 8f, 3f);

            // The object carries only this component and no ZNetView, so the front lives and hits
            // only on the client that ran Cast.
            GameObject front = new GameObject("MagicGraveTideFront");
            front.AddComponent<GraveTideFront>().Init(ctx.Caster, ctx.Power, origin, dir, range);
        }

        // Applies Soaked, and Wet as well when configured.
        public static void Soak(Character target, float power)
        {
            if (target == null || target.IsDead()) return;
            SEMan se = target.GetSEMan();
            // Passing true resets the timer, so a second soak refreshes the duration. Power goes
            // in as the skill-level argument.
            se.AddStatusEffect(SwampSpells.SoakHash, true, 0, power);
            if (SwampConfig.TideWet.Value)
                se.AddStatusEffect(SwampSpells.WetHash, true, 0, 0f);
        }
    }

    // The advancing edge of the wave.
    internal class GraveTideFront : MonoBehaviour
    {
        /// <summary>
        /// The front reaches full range after this many seconds. Update keeps the object alive 0.15
        /// s longer before destroying it.
        /// </summary>
        public const float Travel = 1f;
        private Character _caster;
        private float _power = 1f;
        private float _age, _range;
        private Vector3 _origin, _dir;
        /// <summary>
        /// Foes already hit by this wave. The strip test runs every frame, so without this set a
        /// foe would be hit on every frame it stayed inside.
        /// </summary>
        private readonly HashSet<Character> _hit = new HashSet<Character>();

        public void Init(Character caster, float power, Vector3 origin, Vector3 dir, float range)
        {
            _caster = caster; _power = power;
            _origin = origin; _dir = dir; _range = range;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // If the caster is lost mid-wave, the whole front is dropped instead of hitting with a
            // null attacker.
            if (_caster == null || _age > Travel + 0.15f)
            {
                Destroy(gameObject);
                return;
            }

            // At p = 0.5 the front is at 1 − 0.5^1.7 ≈ 0.69 of range, so about 6.9 m of a 10 m
            // tide.
            float p = Mathf.Clamp01(_age / Travel);
            // Ease out so the front moves fastest early on.
            float frontDist = _range * (1f - Mathf.Pow(1f - p, 1.7f));
            float halfW = SwampConfig.TideWidth.Value * 0.5f;
            // Line-of-sight checks start 1.2 m above the ground point where the wave began.
            Vector3 center = _origin + Vector3.up * 1.2f;

            // A sphere centered halfway along the path, with radius half the range plus half the
            // width plus 2, encloses the whole strip.
            Character[] near = Combat.FoesNear(_caster, _origin + _dir * (_range * 0.5f),
                _range * 0.5f + halfW + 2f);
            foreach (Character foe in near)
            {
                if (_hit.Contains(foe)) continue;
                Vector3 rel = foe.transform.position - _origin;
                float d = Vector3.Dot(rel, _dir);
                // A foe counts from 0.5 m behind the origin up to the front plus its own radius,
                // so large foes are hit as the edge touches them.
                if (d < -0.5f || d > frontDist + foe.GetRadius()) continue;
                // Removing the along-path part leaves the sideways offset, flattened so height
                // does not widen the strip.
                Vector3 across = rel - _dir * d;
                across.y = 0f;
                float radius = foe.GetRadius();
                if (across.magnitude > halfW + radius) continue;
                if (Mathf.Abs(rel.y) > 4f) continue;
                if (!SwampSpells.Sees(center, foe.GetCenterPoint())) continue;

                // The foe is marked before the hit, so it is never processed twice even if the hit
                // kills or moves it.
                _hit.Add(foe);
                Vector3 hitPoint = foe.GetCenterPoint();
                Combat.Hit(_caster, foe, new HitData.DamageTypes { m_blunt = SwampConfig.TideBlunt.Value * _power },
                    hitPoint, _dir, SwampConfig.TidePush.Value, 1f, Skills.SkillType.ElementalMagic);
                GraveTideSpell.Soak(foe, _power);
                SpellFx.Burst("gravetide_splash", hitPoint, Quaternion.LookRotation(_dir), 1f, 1.5f);
            }
        }
    }

    // Wet and dragged by bog water; carries a dripping effect for its duration.
    internal class SE_Soaked : SE_Stats
    {
        private GameObject _drip;

        /// <summary>
        /// The drip effect is sized to the character's height, but never below 0.6. It lasts half a
        /// second past the status time.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            _drip = SpellFx.Burst("gravetide_soaked", character.transform.position,
                Quaternion.identity, Mathf.Max(0.6f, character.GetHeight()), m_ttl + 0.5f, character);
        }

        /// <summary>
        /// The drip is cleared here as well, so an early removal does not leave it running until
        /// its timeout.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            BlackForestSpells.Kill(_drip);
            _drip = null;
        }
    }
}
