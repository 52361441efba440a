using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;

namespace TelneNia.Biomes.Swamp
{
    // Staff secondary: raise a putrid flower totem. It radiates a ring of damage
    // and cleanses poison from the local player, and each pulse lashes out to
    // the edge of the ring and pulls foes in toward it. The pull stops once a
    // foe is close to the flower, while the damage and the stagger go on.
    internal class RotBloomSpell : Spell
    {
        public RotBloomSpell()
        {
            Id = "swamp_rotbloom";
            Name = "$magic_spell_rotbloom";
            Eitr = 40f;
            Skill = Skills.SkillType.BloodMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 25f;
        }

        public override void Cast(CastContext ctx)
        {
            Vector3 eye = ctx.Caster.GetEyePoint();
            Vector3 at;
            // Aims up to 16 m. On a hit it steps 0.5 m back along the aim so the totem sits in
            // front of the surface; on a miss it plants 8 m ahead.
            if (Physics.Raycast(eye, ctx.Aim, out RaycastHit h, 16f, BlackForestSpells.SolidMask))
                at = BlackForestSpells.Floor(h.point - ctx.Aim * 0.5f, 1f, 30f);
            else
                at = BlackForestSpells.Floor(eye + ctx.Aim * 8f, 1f, 30f);

            // One totem per caster. The old one only expires when this client owns it.
            RotBloomObject.ReplaceOld(ctx.Caster);
            SpellFx.Burst("rotbloom_plant", at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), 1f, 2f);
            GameObject totem = Object.Instantiate(SwampSpells.BloomPrefab, at,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            totem.GetComponent<RotBloomObject>().Init(ctx.Caster, ctx.Power);
        }
    }

    // Networked totem: the owner runs the pulses, while the cleanse runs on
    // every client for its own local player.
    internal class RotBloomObject : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _caster;
        private float _power = 1f;
        /// <summary>
        /// The first pulse and cleanse come at 0.6 s. Both schedules advance by a fixed interval,
        /// so after a long frame they fire on each following frame until caught up.
        /// </summary>
        private float _age, _nextPulse = 0.6f, _nextCleanse = 0.6f;
        // Where each foe is in the drag, and how many drags in a row. The stagger
        // only rides the consecutive pulses: stop trapping them for long enough
        // and the ladder starts over.
        private readonly Dictionary<Character, KeyValuePair<int, float>> _chain =
            new Dictionary<Character, KeyValuePair<int, float>>();
        private bool _active, _ended;
        private static readonly Dictionary<Character, GameObject> ByCaster =
            new Dictionary<Character, GameObject>();

        public static void ReplaceOld(Character caster)
        {
            if (caster != null && ByCaster.TryGetValue(caster, out GameObject old) && old != null)
            {
                RotBloomObject r = old.GetComponent<RotBloomObject>();
                if (r != null) r.Expire();
            }
        }

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        private void Start()
        {
            GameObject v = SpellFx.BuildLocal("rotbloom", transform, 1f);
            // The ring is sized for a 5 m radius, so a radius of 7.5 scales it by 1.5.
            foreach (Transform t in v.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != "radius_ring") continue;
                t.localScale = t.localScale * (SwampConfig.BloomRadius.Value / 5f);
            }
        }

        public void Init(Character caster, float power)
        {
            _caster = caster; _power = power; _active = true;
            if (_nview != null && _nview.IsValid())
                _nview.GetZDO().Set("caster", SwampSpells.IdOf(caster));
            // Registry read by ReplaceOld.
            ByCaster[caster] = gameObject;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_nview == null || !_nview.IsValid()) return;
            if (_caster == null) _caster = SwampSpells.Resolve(_nview.GetZDO().GetZDOID("caster"));

            float radius = SwampConfig.BloomRadius.Value;
            float interval = SwampConfig.BloomInterval.Value;

            // Every client cleanses its own local player.
            if (_age >= _nextCleanse)
            {
                _nextCleanse += interval;
                CleanseLocal(radius);
            }
            if (!_nview.IsOwner()) return;

            if (!_active)
            {
                // An owner that never ran Init expires the totem once it is 3 s old.
                if (_age > 3f) Expire();
                return;
            }
            if (_age >= SwampConfig.BloomDuration.Value || _caster == null)
            {
                Expire();
                return;
            }
            if (_age < _nextPulse) return;
            _nextPulse += interval;

            Vector3 at = transform.position;
            SpellFx.Burst("rotbloom_pulse", at, transform.rotation, radius / 5f, 1.6f);
            float now = _age;

            // Queries 1 m up with a 1.5 m margin. The test below is horizontal, to the ring edge
            // plus the foe's radius, within 4 m vertically.
            Character[] near = Combat.FoesNear(_caster, at + Vector3.up, radius + 1.5f);
            foreach (Character foe in near)
            {
                Vector3 rel = at - foe.transform.position;
                if (Mathf.Abs(rel.y) > 4f) continue;
                rel.y = 0f;
                float d = rel.magnitude;
                if (d > radius + foe.GetRadius()) continue;

                // Consecutive pulses build the stagger; falling out of the totem
                // for long enough, or being staggered, starts the ladder over.
                _chain.TryGetValue(foe, out KeyValuePair<int, float> prev);
                int chain = prev.Key;
                // With a 1.5 s interval and a reset of 2, a foe hit every pulse keeps climbing.
                // Missing one pulse leaves a 3 s gap, and the count starts over.
                if (chain > 0 && (now - prev.Value > SwampConfig.BloomStackReset.Value || foe.IsStaggering())) chain = 0;
                chain++;
                _chain[foe] = new KeyValuePair<int, float>(chain, now);
                // With a first step of 0.2, a step of 0.15 and a max of 0.6, the shares run 0.2,
                // 0.35, 0.5, then 0.6 thereafter.
                float wantFrac = Mathf.Min(SwampConfig.BloomStaggerMax.Value,
                    SwampConfig.BloomStaggerFirst.Value + SwampConfig.BloomStaggerStep.Value * (chain - 1));

                // Scale the stagger so each pulse adds the wanted share of the
                // foe's stagger threshold.
                float wantBlunt = SwampConfig.BloomBlunt.Value * _power;
                float maxH = foe.GetMaxHealth() * StaggerFactor(foe);
                // For a share of 0.35, max health 200, factor 0.5 and blunt 10: 0.35 × 100 / 10 =
                // 3.5, and 10 × 3.5 = 35, which is 35% of 100. With no blunt or no health there is
                // no stagger.
                float stagger = wantBlunt > 0.01f && maxH > 0f ? wantFrac * maxH / wantBlunt : 0f;

                // Full pull at full range, easing off inside, and none at the center.
                float pull = d <= SwampConfig.BloomCenter.Value ? 0f :
                    SwampConfig.BloomPull.Value * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(d / radius));
                HitData.DamageTypes dmg = new HitData.DamageTypes
                {
                    m_damage = 1f,
                    m_blunt = wantBlunt,
                    m_poison = SwampConfig.BloomPoison.Value * _power
                };
                // Delayed hits use the caster captured now, not whatever the field holds later.
                var caster = _caster;
                var target = foe;
                // With timed hits the delay is 0.6 s at the center, 0.3 s at half the radius and
                // none at the edge.
                Later.Run(FxConfig.TimedHits ? 0.6f * (1f - Mathf.Clamp01(d / radius)) : 0f, () =>
                {
                    // If the totem is gone before the delay ends, the hit is skipped. The pull
                    // aims at the totem's position at hit time.
                    if (target == null || target.IsDead() || this == null) return;
                    Vector3 dir = transform.position - target.transform.position;
                    dir.y = 0f;
                    Combat.Hit(caster, target, dmg, target.GetCenterPoint(), dir, pull, stagger, Skills.SkillType.BloodMagic);
                });
            }

            // Prune foes who left, so a long fight with a roaming crowd doesn't
            // accumulate dead entries.
            if (_chain.Count > 32)
            {
                var gone = new List<Character>();
                foreach (var kv in _chain)
                    if (kv.Key == null || now - kv.Value.Value > SwampConfig.BloomStackReset.Value) gone.Add(kv.Key);
                foreach (var g in gone) _chain.Remove(g);
            }
        }

        // Character.m_staggerDamageFactor is private: look it up once and fall
        // back to 0.5 if it's missing.
        private static FieldInfo _staggerFactor;
        private static bool _lookedForFactor;
        /// <summary>
        /// The lookup runs once, so a missing field logs a single warning.
        /// </summary>
        private static float StaggerFactor(Character c)
        {
            if (!_lookedForFactor)
            {
                _lookedForFactor = true;
                _staggerFactor = AccessTools.Field(typeof(Character), "m_staggerDamageFactor");
                if (_staggerFactor == null) Log.Warn("Rot Bloom: Character.m_staggerDamageFactor not found, using 0.5");
            }
            if (_staggerFactor == null) return 0.5f;
            // Any read failure also falls back to 0.5.
            try { return (float)_staggerFactor.GetValue(c); }
            catch { return 0.5f; }
        }

        private void CleanseLocal(float radius)
        {
            if (!SwampConfig.BloomCleanse.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Vector3 rel = p.transform.position - transform.position;
            // Reaches the local player inside the radius horizontally and within 3 m vertically,
            // and only when poisoned.
            if (Mathf.Abs(rel.y) > 3f) return;
            rel.y = 0f;
            if (rel.magnitude > radius) return;
            // Enemies of the caster are not cleansed.
            if (_caster != null && _caster != p && BaseAI.IsEnemy(_caster, p)) return;
            SEMan se = p.GetSEMan();
            if (se == null || !se.HaveStatusEffect(SwampSpells.PoisonHash)) return;
            se.RemoveStatusEffect(SwampSpells.PoisonHash, false);
            // The cleanse effect is removed after 2 s.
            Destroy(SpellFx.BuildLocal("rotbloom_cleanse", p.transform, 1f), 2f);
        }

        public void Expire()
        {
            if (_ended) return;
            // Only the owner can expire the totem. Calls elsewhere do nothing and leave _ended
            // false.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _ended = true;
            SpellFx.Burst("rotbloom_wither", transform.position, transform.rotation, 1f, 2f);
            if (_caster != null && ByCaster.TryGetValue(_caster, out GameObject g) && g == gameObject)
                ByCaster.Remove(_caster);
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
