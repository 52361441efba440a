using System.Collections.Generic;
using System.Linq;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Meadows
{
    // The flung hive. It keeps no colliders while flying; it lands upright on the ground under
    // a creature it meets, or on the surface it would have hit, and from then on stands where it
    // fell and stings foes nearby. The owner of its ZNetView acts, with the landing shared
    // through the ZDO.
    internal class HiveBomb : MonoBehaviour
    {
        /// <summary>
        /// Gravity is applied by hand because the hive has no Rigidbody.
        /// </summary>
        private const float Gravity = 16f;
        // A hive still in the air after this long lands where it is.
        private const float MaxFlight = 3.5f;

        private static int _mask;

        private ZNetView _nview;
        private Transform _spin;
        private Vector3 _spinAxis;
        private Character _caster;
        private float _power = 1f;
        private float _age;
        private float _landedAt;
        private float _nextSting;
        private Vector3 _vel;
        private bool _active;
        private bool _landed;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Built once and shared by every hive. The character and hitbox layers let creatures
            // stop the flight.
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                    "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
        }

        private void Start()
        {
            // The whole build lives under one child so the tumble can turn it in flight and the
            // landing can square it away.
            _spin = new GameObject("spin").transform;
            _spin.SetParent(transform, false);
            float s = MeadowsConfig.HiveScale.Value;
            HiveKit.Spawn(_spin, s); // the bare beehive; if the copy has been attempted and failed, none
            SpellFx.BuildLocal("hivecall_hive", transform, s);
            // The axis always leans upward before normalising, so each hive tumbles a little
            // differently.
            _spinAxis = new Vector3(UnityEngine.Random.Range(-1f, 1f), 1f, UnityEngine.Random.Range(-1f, 1f)).normalized;
        }

        public void Init(Character caster, float power, Vector3 aim)
        {
            _caster = caster;
            _power = power;
            _active = true;
            // With speed 12, lift 5 and a level aim, the hive starts 12 m/s forward and 5 m/s up,
            // topping out after about 0.31 s.
            _vel = aim.normalized * MeadowsConfig.HiveThrowSpeed.Value + Vector3.up * MeadowsConfig.HiveThrowLift.Value;
        }

        /// <summary>
        /// "hl" is the landing as seen by every client; HiveStreams reads the same flag.
        /// </summary>
        private bool LandedNet => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool("hl", false);

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            if (_spin != null)
            {
                // Tumbling and standing up run on every client from the shared flag, ahead of the
                // owner check.
                if (!LandedNet) _spin.Rotate(_spinAxis, 540f * dt, Space.Self);
                else _spin.localRotation = Quaternion.Slerp(_spin.localRotation, Quaternion.identity, 12f * dt); // stands up as it lands
            }
            // Only the owner moves, lands, stings and removes the hive.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            if (!_active)
            {
                // A hive that never got Init is removed once 2 s old.
                if (_age > 2f) ZNetScene.instance.Destroy(gameObject);
                return;
            }
            // A missing or dead caster ends the hive, in flight or landed.
            if (_caster == null || _caster.IsDead())
            {
                Finish();
                return;
            }
            if (!_landed) Fly(dt);
            else Sting();
        }

        private void Fly(float dt)
        {
            Vector3 cur = transform.position;
            Vector3 step = _vel * dt;
            // The step uses the velocity from before this frame's gravity.
            _vel += Vector3.down * Gravity * dt;
            float d = step.magnitude;
            if (d > 0.0001f)
            {
                RaycastHit hit = default(RaycastHit);
                bool found = false;
                // All hits are scanned so the caster's own colliders can be skipped; the nearest
                // remaining hit wins. The ray reaches 0.1 m past the step.
                foreach (RaycastHit h in Physics.RaycastAll(cur, step / d, d + 0.1f, _mask, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null) continue;
                    Character sh = h.collider.GetComponentInParent<Character>();
                    if (sh != null && sh == _caster) continue;
                    if (!found || h.distance < hit.distance) { hit = h; found = true; }
                }
                if (found)
                {
                    // A creature in the way is the target: the bomb lands under it. Anything else
                    // is ground or a structure, and the bomb sits where it would have struck.
                    bool beast = hit.collider.GetComponentInParent<Character>() != null;
                    Land(beast ? Combat.Ground(hit.point) : hit.point);
                    return;
                }
            }
            transform.position = cur + step;
            // After MaxFlight the hive lands on the ground below its current point.
            if (_age > MaxFlight) Land(Combat.Ground(transform.position));
        }

        private void Land(Vector3 ground)
        {
            _landed = true;
            _landedAt = _age;
            // The first sting comes 0.15 s after landing.
            _nextSting = Time.time + 0.15f;
            // Raised by the scaled half-height so the model's base meets the ground. HalfHeight
            // 0.35 at scale 1.5 gives 0.525 m.
            transform.position = ground + Vector3.up * HiveKit.HalfHeight * MeadowsConfig.HiveScale.Value;
            transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // Other clients start standing it up and drawing clouds from this flag.
            _nview.GetZDO().Set("hl", true);
            SpellFx.Burst("hivecall_land", ground, Quaternion.identity, 1f, 2.5f);
        }

        private void Sting()
        {
            // Lifetime counts from the landing on the same age clock.
            if (_age - _landedAt > MeadowsConfig.HiveDuration.Value) { Finish(); return; }
            if (Time.time < _nextSting) return;
            _nextSting = Time.time + MeadowsConfig.HiveTick.Value;
            Vector3 home = transform.position;
            // Damage scales with power: poison 10 at power 1.5 gives 15.
            HitData.DamageTypes types = new HitData.DamageTypes { m_poison = MeadowsConfig.HivePoison.Value * _power, m_pierce = MeadowsConfig.HivePierce.Value * _power };
            float stag = MeadowsConfig.HiveStagger.Value;
            // The nearest foes come first, up to HiveMaxTargets.
            List<Character> stung = Combat.FoesNear(_caster, home, MeadowsConfig.HiveRadius.Value)
                .OrderBy(f => (f.transform.position - home).sqrMagnitude)
                .Take(MeadowsConfig.HiveMaxTargets.Value).ToList();
            foreach (Character f in stung)
            {
                Vector3 dir = f.GetCenterPoint() - home;
                // No push; stagger comes from config.
                Combat.Hit(_caster, f, types, f.GetCenterPoint(), dir, 0f, stag, Skills.SkillType.BloodMagic);
            }
        }

        private void Finish()
        {
            // Finish runs only once.
            if (!_active) return;
            _active = false;
            if (_landed) SpellFx.Burst("hivecall_land", transform.position, Quaternion.identity, 0.8f, 2f); // the bees, dispersing
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // The landed hive's bee clouds, drawn locally on every client: one swarm toward each
    // creature in range, rescanned every 0.3 s.
    internal class HiveStreams : MonoBehaviour
    {
        private readonly List<Cloud> _clouds = new List<Cloud>();
        private ZNetView _nview;
        private float _scan;

        private class Cloud { public Character Target; public GameObject Go; public Vector3 Pos; public float Phase, NextPuff; }

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        private void Update()
        {
            // Nothing is drawn until the shared landing flag is set.
            if (_nview == null || !_nview.IsValid() || !_nview.GetZDO().GetBool("hl", false)) return;
            float dt = Time.deltaTime;
            Vector3 hive = transform.position;
            _scan -= dt;
            if (_scan <= 0f)
            {
                _scan = 0.3f;
                float range = MeadowsConfig.HiveRadius.Value;
                float r2 = range * range;
                // Players and tamed creatures get no cloud. Range is tested from the centre point;
                // order uses position.
                List<Character> now = Character.GetAllCharacters()
                    .Where(ch => ch != null && !ch.IsDead() && !ch.IsPlayer() && !ch.IsTamed()
                        && (ch.GetCenterPoint() - hive).sqrMagnitude <= r2)
                    .OrderBy(ch => (ch.transform.position - hive).sqrMagnitude)
                    .Take(MeadowsConfig.HiveMaxTargets.Value).ToList();
                // A cloud toward every creature in range, nearest first, up to the cap; clouds
                // whose target left are dropped.
                for (int i = _clouds.Count - 1; i >= 0; i--) if (!now.Contains(_clouds[i].Target)) Drop(i);
                foreach (Character ch in now)
                {
                    // A creature staying in range keeps its existing cloud and position.
                    if (_clouds.Any(cl => cl.Target == ch)) continue;
                    GameObject g = new GameObject("MagicHiveCloud");
                    g.transform.position = hive;
                    SpellFx.BuildLocal("hivecall_swarm", g.transform, 0.6f);
                    // A random phase keeps clouds from swaying in lockstep. The first puff comes
                    // 0.3 to 0.9 s later.
                    _clouds.Add(new Cloud { Target = ch, Go = g, Pos = hive, Phase = UnityEngine.Random.value * 10f, NextPuff = Time.time + UnityEngine.Random.Range(0.3f, 0.9f) });
                }
            }
            // Reverse order because Drop removes by index.
            for (int i = _clouds.Count - 1; i >= 0; i--)
            {
                Cloud cl = _clouds[i];
                if (cl.Target == null || cl.Target.IsDead() || cl.Go == null) { Drop(i); continue; }
                // Local-only sway around the target's centre.
                float a = Time.time * 3.3f + cl.Phase;
                // The sway radius is 0.35 plus 60% of the target's radius: 0.65 for radius 0.5.
                float rr = 0.35f + cl.Target.GetRadius() * 0.6f;
                Vector3 wantP = cl.Target.GetCenterPoint() + Vector3.up * 0.35f + new Vector3(Mathf.Sin(a), Mathf.Sin(a * 1.7f) * 0.3f, Mathf.Cos(a)) * rr;
                // Clouds follow at up to 14 m/s.
                cl.Pos = Vector3.MoveTowards(cl.Pos, wantP, 14f * dt);
                cl.Go.transform.position = cl.Pos;
                // A prick puff only once the cloud has caught up with its target.
                if (Time.time >= cl.NextPuff && (cl.Pos - wantP).sqrMagnitude < 1.0f)
                {
                    cl.NextPuff = Time.time + UnityEngine.Random.Range(0.7f, 1.2f);
                    GameObject p = SpellFx.BuildLocal("hivecall_prick", cl.Go.transform, 0.5f);
                    // Each puff is removed after 2 s.
                    if (p != null) UnityEngine.Object.Destroy(p, 2f);
                }
            }
        }

        private void Drop(int i)
        {
            if (_clouds[i].Go != null) UnityEngine.Object.Destroy(_clouds[i].Go);
            _clouds.RemoveAt(i);
        }

        private void OnDestroy()
        {
            // Clouds are separate root objects, so they must be removed with the hive.
            foreach (Cloud cl in _clouds) if (cl.Go != null) UnityEngine.Object.Destroy(cl.Go);
            _clouds.Clear();
        }
    }
}
