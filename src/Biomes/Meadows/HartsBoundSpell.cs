using System.Linq;
using UnityEngine;
using TelneNia.Fx;
using TelneNia.Spells;



namespace TelneNia.Biomes.Meadows
{
    /// <summary>
    /// Hart's Bound: the caster bounds into the air, and where they come down a ring of force throws everything away
    /// (bigger the further you fell). Cast while swimming for a shockwave where you are; cast in the air to dive
    /// (or get a shockwave where you are if diving is turned off).
    /// </summary>
    internal class HartsBoundSpell : Spell
    {
        /// <summary>Shockwave radius before the height bonus.</summary>

        public static float Radius
        {
            get
            {
                return MeadowsConfig.HartsRadius.Value;
            }
        }


        public HartsBoundSpell()
        {
            Id = "meadows_hartsbound";
            Name = "$magic_spell_hartsbound";
            Eitr = 24f;
            Skill = Skills.SkillType.BloodMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 6f;
        }


        public override void Cast(CastContext ctx)
        {
            Humanoid caster = ctx.Caster;
            SpellFx.Burst("hartsbound_cast", caster.transform.position, Quaternion.LookRotation(ctx.FlatAim), 1f, 2f);

            // While swimming there is no leap, just a plain 1x shockwave where the caster is.
            if (caster.IsSwimming())
            {
                Shockwave(caster, caster.transform.position, ctx.Power, 1f, 1f);
                return;
            }

            bool inAir = !caster.IsOnGround();
            float dive = MeadowsConfig.HartsDive.Value;

            // In the air with diving turned off (dive ≤ 0), the same in-place shockwave.
            if (inAir && dive <= 0f)
            {
                Shockwave(caster, caster.transform.position, ctx.Power, 1f, 1f);
                return;
            }

            // The leap effect carries the landing shockwave and the fall-damage immunity. It is
            // armed before the jump is forced.
            SE_HartsLeap leap = caster.GetSEMan().AddStatusEffect(MeadowsSpells.LeapHash, true) as SE_HartsLeap;

            if (inAir)
            {
                // Dive: a hard drop with no sideways carry.
                if (leap != null)
                {
                    // A zero direction and zero carry keep the leap effect's carry step switched
                    // off.
                    leap.Begin(ctx.Power, Vector3.zero, 0f, 0f);
                }

                caster.ForceJump(Vector3.down * dive + ctx.FlatAim * 2f);
            }
            else
            {
                float forward = MeadowsConfig.HartsLeapForward.Value;

                if (leap != null)
                {
                    leap.Begin(ctx.Power, ctx.FlatAim, forward, MeadowsConfig.HartsCarry.Value);
                }

                caster.ForceJump(ctx.FlatAim * forward + Vector3.up * MeadowsConfig.HartsLeapUp.Value);
            }

            SpellFx.Burst("hartsbound_trail", caster.transform.position, Quaternion.identity, 1f, 1.6f, caster);
        }


        /// <summary>Ring blast knocking everything nearby off the ground. Static so the landing can reuse it.</summary>
        public static void Shockwave(Character caster, Vector3 pos, float power, float damageMul, float radiusMul)
        {
            Vector3 center = Combat.Ground(pos);
            // The radius multiplier is floored at 0.1 so the ring never collapses. The ring's
            // scale is radius / 5, so a 6 m radius gives 1.2.
            float radius = Radius * Mathf.Max(0.1f, radiusMul);
            SpellFx.Burst("hartsbound_ring", center, Quaternion.identity, radius / 5f, 3f); // fx prefab ring sprite is ~5 m across at scale 1

            foreach (Character foe in Combat.FoesNear(caster, center + Vector3.up * 0.5f, radius))
            {
                Vector3 away = foe.transform.position - center;
                away.y = 0f;
                // edge is 0 at the center and 1 at the rim, so falloff runs from 1 down to 0.5.
                float edge = Mathf.Clamp01(away.magnitude / radius);
                float falloff = 1f - edge * 0.5f; // dead center hits a touch harder than the rim

                HitData.DamageTypes dmg = new HitData.DamageTypes();
                dmg.m_blunt = MeadowsConfig.HartsBlunt.Value * power * falloff * damageMul;
                Vector3 kick = away + Vector3.up * 0.3f;
                // The push gets half the damage bonus: damageMul 3 gives Lerp(1, 3, 0.5) = 2.
                float pushMul = MeadowsConfig.HartsPush.Value * Mathf.Lerp(1f, damageMul, 0.5f);

                // The wave visibly expands from the center, so the hits land with it (closer targets first).
                Later.Run(FxConfig.TimedHits ? edge * 0.55f : 0f, delegate
                {
                    // This is checked again when the delayed hit fires, because the foe may have
                    // died or been removed during a delay of up to 0.55 s.
                    if (foe == null || foe.IsDead()) { return; }
                    Combat.Hit(caster, foe, dmg, foe.GetCenterPoint(), kick, pushMul, 2.5f, Skills.SkillType.BloodMagic);
                });
            }
        }
    }

    /// <summary>
    /// Status effect on the caster for the flight of a Hart's Bound cast: tracks the peak height, then on landing
    /// multiplies the shockwave by how far down the drop was. Negates the fall itself (that's the whole trick).
    /// </summary>
    internal class SE_HartsLeap : StatusEffect
    {

        public float Power = 1f;

        /// <summary>Arm the leap: set flight direction/speed (horizontal launches) before the jump is forced.</summary>
        public void Begin(float power, Vector3 dir, float speed, float carry)
        {
            // Resetting _landed and _started lets a recast reuse the effect. The peak is sampled
            // again on the next update.
            Power = power;
            _dir = dir;
            _speed = speed;
            _carry = carry;
            _landed = false;
            _started = false;
        }

        /// <summary>Mine to drive: local player, or the owning instance of a remote caster.</summary>

        private bool Mine
        {
            get
            {
                if (m_character == Player.m_localPlayer)
                {
                    return true;
                }

                // Only one machine runs the landing, so the shockwave fires once per leap.
                return m_character.GetComponent<ZNetView>()?.IsOwner() == true;
            }
        }


        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            if (_landed || m_character == null || !Mine)
            {
                return;
            }

            float y = m_character.transform.position.y;

            if (!_started)
            {
                // The peak starts at the height seen on the first update after Begin.
                _started = true;
                _peakY = y;
                _body = m_character.GetComponent<Rigidbody>();
            }

            if (y > _peakY)
            {
                _peakY = y;
            }


            // This only tops up and never slows. With a goal of 10 and 4 already along the
            // direction, 6 is added. Vertical speed is untouched while the direction is flat.
            if (_carry > 0f && m_time < _carry && _body != null && _dir.sqrMagnitude > 0.01f)
            {
                // While the carry lasts, top the speed along the leap direction up to the goal.
                Vector3 v = _body.linearVelocity;
                float along = v.x * _dir.x + v.z * _dir.z;

                if (along < _speed)
                {
                    v += _dir * (_speed - along);
                    _body.linearVelocity = v;
                }
            }

            // The 0.3 s grace keeps the take-off's own ground contact from counting as a landing.
            bool landed = (m_time > 0.3f && m_character.IsOnGround())
                          || (m_time > 0.2f && m_character.IsSwimming())
                          || m_time >= m_ttl - 0.05f; // safety: never leave the caster stuck with the leap still running

            if (landed)
            {
                _landed = true;
                // The drop is peak minus landing height, or 0 when landing higher. With a factor
                // of 0.1 per metre, a 10 m drop gives 2x, capped by the max setting.
                float drop = Mathf.Max(0f, _peakY - y);
                float mul = Mathf.Min(MeadowsConfig.HartsHeightDamageMax.Value, 1f + MeadowsConfig.HartsHeightDamage.Value * drop);
                float radiusMul = Mathf.Min(MeadowsConfig.HartsHeightRadiusMax.Value, 1f + MeadowsConfig.HartsHeightRadius.Value * drop);
                Log.Verbose($"Hart's Bound: landed after a {drop:0.0} m drop, damage x{mul:0.00}, ring x{radiusMul:0.00}");
                HartsBoundSpell.Shockwave(m_character, m_character.transform.position, Power, mul, radiusMul);
                // Pushing the time past the TTL ends the effect, and _landed already blocks a
                // second shockwave.
                m_time = m_ttl + 0.01f;
            }

        }

        public override void ModifyFallDamage(float baseDamage, ref float damage)
        {
            // The spell is the pay-off for the drop, so the fall itself costs nothing.
            damage = 0f;
        }

        private bool _landed;
        private bool _started;
        private Vector3 _dir;
        private float _speed;
        private float _carry;
        private float _peakY;
        private Rigidbody _body;
    }
}
