using System;
using System.Collections.Generic;
using HarmonyLib;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Items;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Mistlands
{
    // -----------------------------------------------------------------
    // Echo Pulse (wand). A sonar wave "flies" toward the aim point,
    // striking everything it passes over or through. Each hit marks the
    // target (EchoMark), which takes bonus damage for a few seconds.
    // -----------------------------------------------------------------
    internal class EchoPulseSpell : Spell
    {
        /// <summary>
        /// The spell id and the $-token name must match the keys used by the grimoire and by
        /// MistlandsTranslations; the name resolves through "magic_spell_echopulse" there.
        /// </summary>
        public EchoPulseSpell()
        {
            Id = "mistlands_echopulse";
            Name = "$magic_spell_echopulse";
            Eitr = 12f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 1.5f;
        }

        public override void Cast(CastContext ctx)
        {
            Vector3 origin = ctx.Origin;
            Vector3 fwd = ctx.Aim;
            float reach = MistlandsConfig.EchoRange.Value;
            // With nothing solid ahead, the wave runs the full configured reach.
            float dist = reach;
            SpellFx.Burst("echopulse_cast", origin, Quaternion.LookRotation(fwd), 1f, 1.2f);

            // The cast starts 0.1 m behind the origin so a wall touching the caster is still
            // found. That offset is taken back off the hit distance: a wall 6 m out gives
            // hit.distance of about 6.1 and dist 6.0. The 0.5 floor keeps the wave moving at least
            // half a metre.
            if (Physics.SphereCast(origin - fwd * 0.1f, 0.15f, fwd, out var hit, reach + 0.1f, BlackForestSpells.SolidMask))
            {
                dist = Mathf.Max(0.5f, hit.distance - 0.1f);
            }

            UnityEngine.Object.Instantiate(MistlandsSpells.WavePrefab, origin, Quaternion.LookRotation(fwd))
                .GetComponent<EchoWave>().Init(ctx.Caster, ctx.Power, dist);
        }
    }

    // Marked foe glow. The mark follows the target via its ZDO id; its ring is
    // built once, sized from the synced `height`, so it matches on every client.
    internal class EchoMark : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _target;
        private float _age;
        private float _endAt = 8f;
        private bool _active;
        private bool _ending;
        private bool _built;

        internal static readonly List<EchoMark> Live = new List<EchoMark>();
        private static readonly Dictionary<Character, EchoMark> Mine = new Dictionary<Character, EchoMark>();

        /// <summary>
        /// Start or refresh the mark on a foe. A re-cast while the mark is up just extends
        /// the clock instead of stacking a second ring.
        /// </summary>
        public static void Put(Character foe)
        {
            float dur = MistlandsConfig.MarkDuration.Value;
            if (foe == null || dur <= 0f)
            {
                return;
            }
            // A destroyed mark compares equal to null, and one already ending is never refreshed.
            // In both cases a new mark is built and takes over the entry in Mine.
            if (Mine.TryGetValue(foe, out EchoMark existing) && existing != null && !existing._ending)
            {
                // _endAt is measured on the mark's own age. At age 5 with dur 8 the mark now ends
                // at age 13, 8 s from now.
                existing._endAt = existing._age + dur;
                return;
            }
            EchoMark m = UnityEngine.Object.Instantiate(MistlandsSpells.MarkPrefab,
                foe.transform.position, Quaternion.identity).GetComponent<EchoMark>();
            m._target = foe;
            m._active = true;
            // A fresh mark starts at age 0, so its end is simply dur.
            m._endAt = dur;
            if (m._nview != null && m._nview.IsValid())
            {
                m._nview.GetZDO().Set("target", MistlandsSpells.IdOf(foe));
                // The 0.6 floor keeps the ring visible on small foes. It is halved when built, so
                // height 0.6 gives scale 0.3.
                m._nview.GetZDO().Set("height", Mathf.Max(0.6f, foe.GetHeight()));
            }
            // Mine only knows marks started on this machine, keyed by the foe, so one foe has at
            // most one refreshable mark here.
            Mine[foe] = m;
        }

        public static bool IsMarked(Character c)
        {
            if (c == null)
            {
                return false;
            }
            // Live holds every mark instance on this machine, including remote marks once their
            // target has resolved from the ZDO. A mark whose target has not resolved yet does not
            // count.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] != null && !Live[i]._ending && Live[i]._target == c)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Scale damage up when a foe carries the mark.</summary>
        internal static void BonusDamage(Character caster, Character target, ref HitData.DamageTypes dmg, Skills.SkillType skill)
        {
            float bonus = MistlandsConfig.MarkBonus.Value;
            // The bonus is a multiplier on all damage types: MarkBonus 0.2 gives ×1.2.
            if (bonus > 0f && IsMarked(target))
            {
                dmg.Modify(1f + bonus);
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Registered in Awake, before Put fills the fields, so Live also covers marks spawned
            // from the network.
            Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            // A newer mark may already hold this foe's key, put while this one was ending, so the
            // entry is removed only if it still points here.
            if (_target != null && Mine.TryGetValue(_target, out EchoMark cur) && cur == this)
            {
                Mine.Remove(_target);
            }
        }

        private void LateUpdate()
        {
            // Age runs on every client, valid view or not.
            _age += Time.deltaTime;

            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            ZDO z = _nview.GetZDO();
            // Remote copies have no target until its ZDO id resolves, and the lookup is retried
            // each frame until it does.
            if (_target == null)
            {
                _target = MistlandsSpells.Resolve(z.GetZDOID("target"));
            }
            if (_target != null)
            {
                transform.position = _target.transform.position;
                // The ring is built once, even though the mark follows the target every frame.
                if (!_built)
                {
                    _built = true;
                    SpellFx.BuildLocal("echopulse_mark", transform, z.GetFloat("height", 2f) / 2f);
                }
            }

            // Only the owner ends the mark; other clients just follow and draw it.
            if (!_nview.IsOwner())
            {
                return;
            }
            // _active is set only by Put, so an owner holding a mark it never started removes it
            // after 2 s. The 1 s grace in the next test gives a fresh mark time before a missing
            // target ends it.
            if (!_active && _age > 2f)
            {
                End();
                return;
            }
            // A dead or lost target ends the mark.
            if (_age >= _endAt || (_age > 1f && (_target == null || _target.IsDead())))
            {
                End();
            }
        }

        private void End()
        {
            // Guards against a second network destroy when LateUpdate reaches End again before the
            // object is gone.
            if (_ending)
            {
                return;
            }
            _ending = true;
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // -----------------------------------------------------------------
    // Gravity Well (staff primary). Opens a runic point where you aim,
    // snapped to a foe near that point or dead ahead. Foes are dragged in
    // over a few seconds; when the well collapses every foe still near or
    // pulled in takes a concussive blast. A full cluster is hit much harder.
    // Works on bosses too (see WellBossPull for how much).
    // -----------------------------------------------------------------
    internal class GravityWellSpell : Spell
    {
        public GravityWellSpell()
        {
            Id = "mistlands_gravitywell";
            Name = "$magic_spell_gravitywell";
            Eitr = 45f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 10f;
        }

        public override void Cast(CastContext ctx)
        {
            Humanoid caster = ctx.Caster;
            SpellFx.Burst("gravitywell_cast", ctx.Origin, Quaternion.LookRotation(ctx.Aim));

            float range = MistlandsConfig.WellRange.Value;
            Vector3 eye = caster.GetEyePoint();
            Vector3 dir = ctx.Aim;
            // Out to the point where the well is aimed, by ray to terrain
            // first, then snapped to a foe near that point.
            Vector3 endPoint = Physics.Raycast(eye, dir, out var hit, range, BlackForestSpells.SolidMask)
                ? hit.point
                : BlackForestSpells.Floor(eye + dir * range, 2f, 30f);
            // First candidate is a foe close to where the aim landed, widened by 1 m past the snap
            // setting.
            Character foe = Combat.BestFoe(caster, endPoint, MistlandsConfig.WellSnap.Value + 1f, null, 40f);

            // A body dead ahead also wins, as long as it is not behind where
            // the terrain ray stopped.
            Character ahead = Combat.BestFoe(caster, eye, range, dir, 4f);
            // The foe dead ahead must be within 4° of the aim line.
            if (ahead != null && Vector3.Angle(dir, ahead.GetCenterPoint() - eye) <= 4f)
            {
                // It wins only if it is no more than 1 m past where the terrain ray stopped, so a
                // foe behind a wall is not picked.
                if ((ahead.transform.position - eye).magnitude < (endPoint - eye).magnitude + 1f)
                {
                    foe = ahead;
                }
            }

            if (foe != null)
            {
                endPoint = foe.transform.position;
            }

            // The point is floored again after any snap to a foe, so the well sits on the ground.
            endPoint = BlackForestSpells.Floor(endPoint, 1.5f, 6f);
            UnityEngine.Object.Instantiate(MistlandsSpells.WellPrefab, endPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f))
                .GetComponent<GravityWellObject>().Init(caster, ctx.Power);
        }
    }

    // The pulling runic point. The pull loop runs on the owner only, and the
    // collapse deals its damage there too. The ZDO holds the radius so
    // clients draw the right disc; duration is in MistlandsConfig.
    internal class GravityWellObject : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _caster;
        private float _age;
        private float _power = 1f;
        /// <summary>
        /// The first pull comes 0.15 s after spawn, not on the first frame.
        /// </summary>
        private float _nextPull = 0.15f;
        private bool _active;
        private bool _ended;

        // Every foe the well pulled, kept for the collapse: a foe dragged past the blast ring still
        // takes a share.
        private readonly HashSet<Character> _caught = new HashSet<Character>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        public void Init(Character caster, float power)
        {
            _caster = caster;
            _power = power;
            _active = true;
            // The radius is part of the object, so every client draws the same
            // disc without its own spell lookup.
            if (_nview != null && _nview.IsValid())
            {
                // Written only by the instance that ran Init; the other copies read it in Start.
                _nview.GetZDO().Set("radius", MistlandsConfig.WellRadius.Value);
            }
        }

        private void Start()
        {
            // Cosmetics run on every client from the ZDO, not from the caster's
            // SpellState, which never leaves the caster's machine.
            float radius = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat("radius", 6f) : 6f;
            var well = SpellFx.BuildLocal("gravitywell_well", transform, radius / 6f);
            if (Bundles.Get<GameObject>("vfx_gravitywell_well") == null)
            {
                Placeholder.AddLight(well.transform, Mistlands.EitrGlow, 4f, 0.8f, new Vector3(0f, 1f, 0f));
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // _active is set only by Init, so an owner that never ran Init waits 3 s and destroys
            // the well without a collapse.
            if (!_active)
            {
                if (_age > 3f)
                {
                    End();
                }
                return;
            }
            // Losing the caster collapses the well at once instead of letting it run out.
            if (_age >= MistlandsConfig.WellDuration.Value || _caster == null)
            {
                Collapse();
                return;
            }

            if (_age < _nextPull)
            {
                return;
            }
            // The next tick is timed from now, so a long frame delays pulls instead of firing
            // several in a row.
            _nextPull = _age + MistlandsConfig.WellPullInterval.Value;

            Vector3 centre = transform.position;
            float radius = MistlandsConfig.WellRadius.Value;
            // The search is wider than the radius so large bodies at the rim are found; the exact
            // test follows.
            foreach (Character foe in Combat.FoesNear(_caster, centre + Vector3.up, radius + 2f))
            {
                Vector3 delta = centre - foe.transform.position;
                if (delta.y > 4f || delta.y < -4f)
                {
                    continue;
                }
                delta.y = 0f;
                float dist = delta.magnitude;
                // A foe within 0.8 m of the centre is left alone, so it isn't shoved back and
                // forth across the point.
                if (dist > radius + foe.GetRadius() || dist < 0.8f)
                {
                    continue;
                }
                // Stronger further out, which stacks a tight cluster for the
                // big collapse.
                float pull = MistlandsConfig.WellPull.Value * Mathf.Lerp(0.6f, 1.4f, Mathf.Clamp01(dist / radius))
                    * (foe.IsBoss() ? MistlandsConfig.WellBossPull.Value : 1f);
                // With radius 6 the scale runs about 0.7 near the centre, 1.0 at 3 m and 1.4 at 6
                // m. The hit deals 1 damage and carries the pull as pushback toward the centre,
                // with a slight lift.
                Combat.Hit(_caster, foe, new HitData.DamageTypes { m_damage = 1f}, foe.GetCenterPoint(),
                    delta.normalized + Vector3.up * 0.1f, pull, 0.1f, Skills.SkillType.ElementalMagic);
                // Recorded on any pull; the set keeps each foe once.
                _caught.Add(foe);
            }
        }

        // The well ends by blowing out on the foes inside the blast ring and
        // on those it pulled in.
        private void Collapse()
        {
            if (_ended)
            {
                return;
            }
            Vector3 centre = transform.position;
            float blast = MistlandsConfig.CollapseRadius.Value;
            float pulled = MistlandsConfig.WellRadius.Value;
            SpellFx.Burst("gravitywell_collapse", centre, transform.rotation, blast / 3.5f, 2.2f);

            // Drop anyone who died in the seconds the well was on them.
            _caught.RemoveWhere(c => c == null || c.IsDead());
            // A floor of 2 keeps the divisor below at 1 or more.
            int full = Mathf.Max(2, MistlandsConfig.WellFullBonusAt.Value);
            // With full 4 and bonus 1.0, three caught foes give 1 + 2/3 ≈ 1.67. One or none clamps
            // to ×1.
            float cluster = 1f + MistlandsConfig.WellFullBonus.Value * Mathf.Clamp01((_caught.Count - 1) / (float)(full - 1));

            // Foes inside the blast ring, plus everything the well pulled in that is still within its reach.
            foreach (Character foe in Combat.FoesNear(_caster, centre + Vector3.up, pulled + 4f))
            {
                Vector3 d = foe.transform.position - centre;
                float dy = d.y;
                d.y = 0f;
                // A foe gets in one of two ways: inside the blast ring, counting its own radius,
                // within -2.5..3.5 m of height; or pulled earlier and still within WellRadius + 3
                // m flat and 5 m of height.
                if (!(d.magnitude <= blast + foe.GetRadius() && dy >= -2.5f && dy <= 3.5f)
                    && !(_caught.Contains(foe) && d.magnitude <= pulled + 3f && Mathf.Abs(dy) < 5f))
                {
                    continue;
                }
                // A foe exactly on the centre has no direction to normalise, so it gets a random
                // flat one.
                Vector3 push = d.sqrMagnitude > 0.01f
                    ? d.normalized
                    : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                HitData.DamageTypes dmg = new HitData.DamageTypes
                {
                    m_blunt = MistlandsConfig.CollapseBlunt.Value * _power * cluster,
                    m_spirit = MistlandsConfig.CollapseSpirit.Value * _power * cluster
                };
                float force = MistlandsSpells.PushForMeters(foe, MistlandsConfig.CollapsePush.Value)
                    * (foe.IsBoss() ? MistlandsConfig.WellBossPull.Value : 1f);
                Combat.Hit(_caster, foe, dmg, foe.GetCenterPoint(), push + Vector3.up * 0.15f,
                    force, MistlandsConfig.CollapseStagger.Value, Skills.SkillType.ElementalMagic);
            }
            // Destroyed right after the blast, so a later Update cannot collapse it twice.
            End();
        }

        private void End()
        {
            if (_ended)
            {
                return;
            }
            _ended = true;
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // -----------------------------------------------------------------
    // Mistwalk (staff secondary). You become mist: a forward dash travels in a
    // straight line in any direction, immune while it lasts plus a short grace
    // (via the SE_Mistwalk status effect, hooked into the player's dodge
    // invincibility), and the fall damage of that dash is cancelled. A lingering
    // mist trail stays behind you for a while, slowing anything that crosses
    // it (MistTrail).
    // -----------------------------------------------------------------
    internal class MistwalkSpell : Spell
    {
        public MistwalkSpell()
        {
            Id = "mistlands_mistwalk";
            Name = "$magic_spell_mistwalk";
            Eitr = 30f;
            Skill = Skills.SkillType.BloodMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 6f;
        }

        public override void Cast(CastContext ctx)
        {
            Humanoid caster = ctx.Caster;
            float power = MistwalkCharge.Take(caster);
            Vector3 dir = MistwalkCharge.AimDir(caster, ctx.FlatAim);
            Vector3 start = caster.transform.position;
            SpellFx.Burst("mistwalk_cast", start, Quaternion.LookRotation(dir));

            // No dash while swimming, attached or teleporting; the cast burst has already played
            // by then.
            if (caster.IsSwimming() || (caster is Player pp && (pp.IsAttached() || pp.IsTeleporting())))
            {
                return;
            }

            // Distance scales with charge; a wall ahead stops the dash.
            float dist = MistwalkCharge.Distance(power);
            dist = MistwalkCharge.Clear(start, dir, dist);

            // The 5 m/s floor caps how long a dash can take. For 12 m at speed 20 with WalkTime
            // 0.4, dash is 0.6 s and the real speed dist/dash is 20. For 4 m, dash is 0.4 s at 10
            // m/s.
            float speed = Mathf.Max(5f, MistlandsConfig.WalkSpeed.Value);
            // The dash lasts at least the configured time, longer when the
            // distance needs it at that speed.
            float dash = Mathf.Max(Mathf.Max(0.1f, MistlandsConfig.WalkTime.Value), dist / speed);
            // Dashes of half a metre or less get no status, hop or body effect.
            if (dist > 0.5f)
            {
                var se = caster.GetSEMan().AddStatusEffect(MistlandsSpells.WalkHash, true) as SE_Mistwalk;
                if (se != null)
                {
                    se.Begin(dir, dist / dash, dash, ctx.Power);
                }
                // A modest hop when it begins, so it reads as launching off
                // instead of sliding on the ground.
                caster.ForceJump(dir * (dist / dash) + Vector3.up * 1.5f, false);
                SpellFx.Burst("mistwalk_body", start, Quaternion.LookRotation(dir), 1f, dash + 0.4f, caster);
            }

            // The end burst plays where the caster is once the dash is over.
            Vector3 end = start + dir * dist;
            // If the caster is gone by then, the burst plays at the planned end point.
            Later.Run(dash, () =>
            {
                Vector3 at = caster != null ? caster.transform.position : end;
                SpellFx.Burst("mistwalk_end", at, Quaternion.LookRotation(dir));
            });

            if (MistlandsConfig.TrailDuration.Value > 0f && dist > 0.5f)
            {
                // The trail is at least 1 m long.
                UnityEngine.Object.Instantiate(MistlandsSpells.TrailPrefab, start, Quaternion.LookRotation(dir))
                    .GetComponent<MistTrail>().Init(caster, Mathf.Max(1f, dist));
            }
        }
    }

    // The dash itself. Untouchable while it lasts plus a grace, through
    // Player.IsDodgeInvincible, so hits miss as they do during a dodge roll.
    // Drives the caster along the dash, hits foes on the way and cancels the
    // dash's fall damage.
    internal class SE_Mistwalk : StatusEffect
    {
        private Vector3 _dir;
        private float _speed;
        private float _dash;
        private float _power = 1f;
        private readonly HashSet<Character> _shoved = new HashSet<Character>();

        // The player's Rigidbody is private to Character, so it is read
        // through this field accessor.
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        // Adds the dash's invincibility to Player.IsDodgeInvincible.
        [HarmonyPatch(typeof(Player), "IsDodgeInvincible")]
        private static class Untouchable
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                // Leaves a result that is already true alone. A WalkHash of 0 means the effect is
                // not set up yet.
                if (__result || MistlandsSpells.WalkHash == 0 || __instance == null)
                {
                    return;
                }
                SEMan se = __instance.GetSEMan();
                if (se != null && se.GetStatusEffect(MistlandsSpells.WalkHash) is SE_Mistwalk walk && walk.Invincible)
                {
                    __result = true;
                }
            }
        }

        public void Begin(Vector3 dir, float speed, float dash, float power = 1f)
        {
            _dir = dir;
            _speed = speed;
            _dash = dash;
            _power = power;
            // Cleared so a Begin on an effect that is still running can hit the same foes again.
            _shoved.Clear();
            // The effect outlives the invincible window by 0.6 s, so the post-dash slowdown still
            // runs and landing stays free of fall damage. With dash 0.6 and grace 0.3 the caster
            // is untouchable for 0.9 s and the effect lasts 1.5 s.
            m_ttl = dash + MistlandsConfig.WalkGrace.Value + 0.6f;
            m_time = 0f;
        }

        /// <summary>True while the dash and its grace still hold. Read by the Player.IsDodgeInvincible patch.</summary>
        public bool Invincible => m_time < _dash + MistlandsConfig.WalkGrace.Value;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null)
            {
                return;
            }
            // Nothing is driven while the body is kinematic, such as when attached.
            var body = BodyOf(m_character);
            if (body == null || body.isKinematic)
            {
                return;
            }

            if (m_time < _dash)
            {
                // Keep the dash on the ground: the vertical velocity follows the solid height just ahead,
                // so a ledge neither launches nor drops the caster.
                Vector3 at = body.position;
                // The look-ahead is 0.12 s of travel, capped at 4 m: 2.4 m at 20 m/s.
                Vector3 next = at + _dir * Mathf.Min(4f, _speed * 0.12f);
                // With no ground found ahead, the current vertical speed is kept within ±1.5.
                float vy = Mathf.Clamp(body.linearVelocity.y, -1.5f, 1.5f);
                // Ground more than 6 m above the caster is treated as a wall, not a slope to
                // climb.
                if (ZoneSystem.instance != null
                    && ZoneSystem.instance.GetSolidHeight(next, out float gy) && gy < at.y + 6f)
                {
                    // Steers toward 0.25 m above the ground ahead with gain 10. Ground 1 m higher
                    // gives 12.5 m/s upward, clamped to -10..20.
                    vy = Mathf.Clamp((gy + 0.25f - at.y) * 10f, -10f, 20f);
                }
                body.linearVelocity = new Vector3(_dir.x * _speed, vy, _dir.z * _speed);
                Shove(at);
                return;
            }
            // When the dash ends, keep a quarter of the sideways speed and none of the upward speed.
            if (m_time - dt < _dash)
            {
                Vector3 v = body.linearVelocity;
                body.linearVelocity = new Vector3(v.x * 0.25f, Mathf.Min(v.y, 0f), v.z * 0.25f);
            }
        }

        // The dash as weapon: whatever you go through takes the hit. Each foe
        // once per dash, thrown to the side of the travel line and staggered;
        // bosses scaled by WellBossPull.
        private void Shove(Vector3 pos)
        {
            float width = MistlandsConfig.PathRadius.Value;
            // A zero or negative path radius turns the dash hit off.
            if (width <= 0f)
            {
                return;
            }
            foreach (Character foe in Combat.FoesNear(m_character, pos + Vector3.up, width + 2.5f))
            {
                if (_shoved.Contains(foe))
                {
                    continue;
                }
                Vector3 d = foe.transform.position - pos;
                float dy = d.y;
                d.y = 0f;
                // Only foes between 2 m below and 3 m above, and within the path width plus their
                // own radius on the flat, are hit.
                if (dy < -2f || dy > 3f || d.magnitude > width + foe.GetRadius())
                {
                    continue;
                }
                // Added before the hit, so each foe takes the shove once per dash.
                _shoved.Add(foe);
                // To the side; a foe dead on the line goes to a random side.
                Vector3 side = d - _dir * Vector3.Dot(d, _dir);
                // Under 0.2 m off the line the side is too short to normalise, so a random
                // perpendicular is used instead.
                if (side.sqrMagnitude < 0.04f)
                {
                    side = Vector3.Cross(Vector3.up, _dir) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                }
                Vector3 shove = side.normalized * 0.85f + _dir * 0.35f; // forward too, so a path foe is still in your face after
                HitData.DamageTypes dmg = new HitData.DamageTypes { m_blunt = MistlandsConfig.PathBlunt.Value * _power };
                float force = MistlandsSpells.PushForMeters(foe, MistlandsConfig.PathPush.Value)
                    * (foe.IsBoss() ? MistlandsConfig.WellBossPull.Value : 1f);
                Combat.Hit(m_character, foe, dmg, foe.GetCenterPoint(), shove, force,
                    MistlandsConfig.PathStagger.Value, Skills.SkillType.BloodMagic);
            }
        }

        // The dash takes no fall damage.
        public override void ModifyFallDamage(float baseDamage, ref float damage)
        {
            // Covers the whole effect lifetime, including the grace and the extra 0.6 s.
            damage = 0f;
        }
    }

    // The lingering mist the dash leaves behind. The slow is applied by the
    // owning client only.
    internal class MistTrail : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _caster;
        /// <summary>
        /// The trail prefab is built 10 m long; the default matches scale 1.
        /// </summary>
        private float _length = 10f;
        private float _age;
        private float _next;
        private bool _active;
        private bool _ended;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        public void Init(Character caster, float length)
        {
            _caster = caster;
            _length = length;
            _active = true;
            if (_nview != null && _nview.IsValid())
            {
                _nview.GetZDO().Set("length", length);
            }
        }

        private void Start()
        {
            // Cosmetics run on every client from the ZDO, not from the caster's
            // SpellState, which never leaves the caster's machine.
            float length = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat("length", _length) : _length;
            var cloud = SpellFx.BuildLocal("mistwalk_trail", transform);
            // Only the length axis scales: a 5 m trail gives z 0.5.
            cloud.transform.localScale = new Vector3(1f, 1f, length / 10f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // As with the well, an owner that never ran Init removes the trail after 2 s.
            if (!_active)
            {
                if (_age > 2f)
                {
                    End();
                }
                return;
            }
            if (_age >= MistlandsConfig.TrailDuration.Value)
            {
                End();
                return;
            }

            if (_age < _next)
            {
                return;
            }
            // Foes are tested every 0.4 s, not every frame.
            _next = _age + 0.4f;

            // The trail runs from where the dash began along its direction; foes are tested against that
            // segment on the flat, within a height band.
            Vector3 a = transform.position;
            Vector3 b = a + transform.forward * _length;
            float width = MistlandsConfig.TrailWidth.Value;
            // The search is centred on the segment's midpoint and reaches half its length plus the
            // width and a margin.
            foreach (Character foe in Combat.FoesNear(_caster, (a + b) * 0.5f + Vector3.up, _length * 0.5f + width + 2f))
            {
                Vector3 p = foe.transform.position;
                Vector3 d = b - a;
                d.y = 0f;
                Vector3 toP = p - a;
                float dy = toP.y;
                toP.y = 0f;
                if (dy < -2f || dy > 3f)
                {
                    continue;
                }
                // t is where the foe's closest point lies along the trail, clamped to its ends. A
                // zero-length trail tests against the start point.
                float t = d.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(toP, d) / d.sqrMagnitude) : 0f;
                if ((toP - d * t).magnitude <= width + foe.GetRadius())
                {
                    // Applied again on each tick the foe stays inside the band.
                    MistlandsSpells.Afflict(foe, MistlandsSpells.TrailSlowHash);
                }
            }
        }

        private void End()
        {
            if (_ended)
            {
                return;
            }
            _ended = true;
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
