/*
 * Casts a brand on the foe that best matches the caster's aim, and through the static Brands
 * registry turns that foe's death into a fire and spirit blast. The spell only picks and checks
 * the target, then hands caster, foe and power to Brands.Put. Brands keeps one record per foe, and
 * nothing advances it except Brands.Update, which has to be polled. Each poll refreshes the foe's
 * last health and centre, finds deaths, vanishings and expiries, drops those records with their
 * marks, and only then runs Flare. Flare damages, pushes and may blind foes around the foe's last
 * recorded centre.
 */
using System.Collections.Generic;
using UnityEngine;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;

namespace TelneNia.Biomes.Plains
{
    internal class KingbrandSpell : Spell
    {
        public KingbrandSpell()
        {
            Id = "plains_kingbrand";
            Name = "$magic_spell_kingbrand";
            Eitr = 30f;
            Skill = Skills.SkillType.BloodMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 8f;
        }

        public override void Cast(CastContext ctx)
        {
            Humanoid caster = ctx.Caster;

            Character foe = Combat.BestFoe(caster, caster.GetEyePoint(), PlainsConfig.BrandRange.Value, ctx.Aim, PlainsConfig.BrandCone.Value);
            // BestFoe is given the cone as well, but the result is checked again here as the angle
            // from the eye to the foe's centre; a foe outside the cone counts as no foe.
            if (foe != null && Vector3.Angle(ctx.Aim, foe.GetCenterPoint() - caster.GetEyePoint()) > PlainsConfig.BrandCone.Value)
                foe = null;

            // The cast effect points from the cast origin to the foe, or along the aim when there
            // is none, so it still plays on a miss.
            Vector3 forward = foe != null ? foe.GetCenterPoint() - ctx.Origin : ctx.Aim;

            SpellFx.Burst("kingbrand_cast", ctx.Origin, Quaternion.LookRotation(forward), 1f, 1.5f);

            if (foe == null)
            {
                // Only the local player gets the no-target message; casts by anyone else fail
                // silently.
                if (caster == Player.m_localPlayer)
                    caster.Message(MessageHud.MessageType.Center, "$magic_brand_nofoe");
                return;
            }

            // The power is stored with the brand and later scales the flare's damage.
            Brands.Put(caster, foe, ctx.Power);
        }
    }

    /// <summary>
    /// Branded foes wear the mark for a while; if one dies under it, the brand
    /// flares where it stood. When the mark runs out, it simply goes.
    /// </summary>
    internal static class Brands
    {
        /// <summary>
        /// Per-foe brand state. LastHealth and LastCenter are refreshed on every poll while the foe
        /// lives, so a flare after a death or a vanishing uses the last known spot.
        /// </summary>
        private class Brand
        {
            public Character Caster;
            public float Until;
            public float Power;
            public float LastHealth;
            public Vector3 LastCenter;
            public GameObject Mark;
        }

        /// <summary>
        /// Keyed by foe, so a foe holds at most one brand at a time.
        /// </summary>
        private static readonly Dictionary<Character, Brand> Live = new Dictionary<Character, Brand>();
        /// <summary>
        /// A reused scratch list: records can't be removed from Live while it is being enumerated,
        /// so they are gathered here first.
        /// </summary>
        private static readonly List<Character> Done = new List<Character>();

        public static void Put(Character caster, Character foe, float power)
        {
            // A fresh brand replaces the old one.
            if (Live.TryGetValue(foe, out Brand old) && old.Mark != null && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(old.Mark);

            float duration = PlainsConfig.BrandDuration.Value;

            // Mark size is half the foe's height with a floor of 0.5, so a 3 m foe gives 1.5 and a
            // 0.6 m foe gives 0.5. The mark lasts half a second past the brand.
            var b = new Brand
            {
                Caster = caster,
                Until = Time.time + duration,
                Power = power,
                LastHealth = foe.GetHealth(),
                LastCenter = foe.GetCenterPoint(),
                Mark = SpellFx.Burst("kingbrand_mark", foe.transform.position, foe.transform.rotation,
                    Mathf.Max(0.5f, foe.GetHeight() * 0.5f), duration + 0.5f, foe)
            };

            // Overwrites any earlier record, which restarts the timer and takes the new caster and
            // power.
            Live[foe] = b;
        }

        public static void Update()
        {
            if (Live.Count == 0)
                return;

            Done.Clear();
            // Flares are collected during the loop and fired after Live has been cleaned.
            List<Brand> flare = new List<Brand>();

            foreach (KeyValuePair<Character, Brand> kv in Live)
            {
                Character foe = kv.Key;
                Brand b = kv.Value;

                bool gone = foe == null;

                if (!gone)
                {
                    if (foe.IsDead() || foe.GetHealth() <= 0f)
                    {
                        // It died: the brand bursts where it stood.
                        flare.Add(b);
                        Done.Add(foe);
                        continue;
                    }
                }

                // Vanished without a death seen: it still flares if the brand
                // held and the foe was last seen nearly dead.
                if (gone)
                {
                    // Half a second of grace past expiry. For example, with a brand until t=18, a
                    // foe that vanishes at 18.3 with 35 health last seen flares, and one last seen
                    // at 45 health does not.
                    if (Time.time <= b.Until + 0.5f && b.LastHealth <= 40f)
                        flare.Add(b);
                    Done.Add(foe);
                    continue;
                }

                // Keep a physical point to detonate near.
                b.LastHealth = foe.GetHealth();
                b.LastCenter = foe.GetCenterPoint();

                // Plain expiry removes the brand without a flare.
                if (Time.time > b.Until)
                    Done.Add(foe);
            }

            foreach (Character c in Done)
            {
                if (Live.TryGetValue(c, out Brand b))
                {
                    Live.Remove(c);

                    // The mark is destroyed only on the client that owns its network view;
                    // elsewhere the record is just dropped.
                    if (b.Mark != null && ZNetScene.instance != null)
                    {
                        ZNetView nv = b.Mark.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid() && nv.IsOwner())
                            ZNetScene.instance.Destroy(b.Mark);
                    }
                }
            }

            foreach (Brand b in flare)
                Flare(b);
        }

        private static void Flare(Brand b)
        {
            Character caster = b.Caster;
            Vector3 at = b.LastCenter;
            float radius = PlainsConfig.FlareRadius.Value;

            // The effect scales with the radius, so a radius of 5 gives scale 1.
            SpellFx.Burst("kingbrand_flare", at, Quaternion.identity, radius / 5f, 3f);

            // The query is padded by 1.5; the exact test below adds each foe's own radius and
            // needs a clear line from the blast.
            foreach (Character foe in Combat.FoesNear(caster, at, radius + 1.5f))
            {
                Vector3 d = foe.GetCenterPoint() - at;
                if (d.magnitude > radius + foe.GetRadius() || Physics.Linecast(at, foe.GetCenterPoint(), BlackForest.BlackForestSpells.SolidMask))
                    continue;

                Vector3 away = d;
                away.y = 0f;
                // A foe straight above or below has no horizontal offset, so the push falls back
                // to world forward instead of a zero vector.
                if (away.sqrMagnitude < 0.01f)
                    away = Vector3.forward;

                var dmg = new HitData.DamageTypes
                {
                    m_fire = PlainsConfig.FlareFire.Value * b.Power,
                    m_spirit = PlainsConfig.FlareSpirit.Value * b.Power
                };

                Combat.Hit(caster, foe, dmg, foe.GetCenterPoint(), away.normalized + Vector3.up * 0.2f,
                    PlainsConfig.FlarePush.Value, 1.5f, Skills.SkillType.BloodMagic);

                // Blinding skips bosses and players and turns off when the blind duration is zero
                // or less. Its effect lasts at most 1.5 s.
                if (!foe.IsBoss() && !foe.IsPlayer() && PlainsConfig.BlindDuration.Value > 0f)
                {
                    PlainsSpells.Afflict(foe, PlainsSpells.BlindHash);
                    SpellFx.Burst("kingbrand_blind", foe.GetEyePoint(), Quaternion.identity,
                        1f, Mathf.Min(1.5f, PlainsConfig.BlindDuration.Value), foe, foe.GetEyePoint() - foe.transform.position);
                }
            }
        }
    }
}
