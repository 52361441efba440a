using System.Linq;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest;

/// <summary>
/// Wisp Seeker: an orb of force. The big one slowly tracks one target and, on impact, spawns a ring of
/// small fast Wisps that each hunt a nearby foe.
/// </summary>
internal class WispSeeker : MonoBehaviour
{
    /// <summary>Seconds after launch during which a wisp is deflected off walls instead of fizzling.</summary>
    public const float SplinterGrace = 0.45f;

    /// <summary>Radius of the ball around a seeker that counts as a hit.</summary>
    public const float HitRadius = 0.35f;

    /// <summary>Seeker blunt damage (config).</summary>
    public static float BigBlunt => BlackForestConfig.SeekerBlunt.Value;
    /// <summary>Wisp blunt damage (config).</summary>
    public static float SmallBlunt => BlackForestConfig.WispBlunt.Value;

    /// <summary>True for a split-off wisp, false for the big seeker.</summary>
    public bool Small;
    private ZNetView _nview;
    private Character _caster;
    private Character _target;
    private Character _ignore;
    private float _age;
    private float _ignoreFor;
    private float _nextSearch;
    private Vector3 _dir;
    private float _power = 1f;
    private bool _active;

    /// <summary>Forward step speed (config).</summary>
    private float Speed => Small ? BlackForestConfig.WispSpeed.Value : BlackForestConfig.SeekerSpeed.Value;
    /// <summary>Floor turn rate, degrees/s, before the terminal guidance is added (config).</summary>
    private float BaseTurn => Small ? BlackForestConfig.WispTurn.Value : BlackForestConfig.SeekerTurn.Value;
    /// <summary>Seconds before the orb fizzles without finding anything (config).</summary>
    private float Life => Small ? BlackForestConfig.WispLife.Value : BlackForestConfig.SeekerLife.Value;

    /// <summary>Caches the owner's ZNetView.</summary>
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    /// <summary>Launches on a direction with an optional locked target, ignoring one foe for a short grace period.</summary>
    public void Init(Character caster, float power, Vector3 dir, Character target, Character ignore, float ignoreFor)
    {
        _caster = caster;
        _power = power;
        // A near-zero direction cannot be normalized or passed to LookRotation, so the caster's
        // facing is used instead.
        _dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : caster.transform.forward;
        _target = target;
        _ignore = ignore;
        _ignoreFor = ignoreFor;
        _active = true;
        if (!Small && _target == null)
            _target = Combat.BestFoe(caster, transform.position, BlackForestConfig.SeekerAcquireRange.Value, _dir, BlackForestConfig.SeekerAcquireCone.Value);
        // A locked target more than 60° off the launch direction is dropped so the seeker can
        // acquire one of its own.
        if (!Small && _target != null && Vector3.Angle(_dir, _target.GetCenterPoint() - transform.position) > 60f)
            _target = null;
        transform.rotation = Quaternion.LookRotation(_dir);
    }

    /// <summary>Guides toward a foe, drifts up if there is none, and ticks down to fizzle.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        // _age advances on every client, but only the ZNetView owner steers, hits and destroys the
        // orb.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        if (!_active)
        {
            // An inactive orb lingers briefly, then is removed.
            if (_age > 2f) ZNetScene.instance.Destroy(gameObject);
            return;
        }
        // Every foe query is made relative to the caster, so a seeker whose caster is gone
        // fizzles.
        if (_age > Life || _caster == null) { Fizzle(); return; }

        Vector3 pos = transform.position;
        // A dead target is dropped here so the search below can pick a new one this frame.
        if (_target != null && _target.IsDead()) _target = null;
        // Without a target, search again every 0.2 s.
        if (_target == null && Time.time >= _nextSearch)
        {
            _nextSearch = Time.time + 0.2f;
            // During its grace period a wisp will not pick the foe it split off.
            _target = Small
                ? Combat.BestFoe(_caster, pos, BlackForestConfig.WispRange.Value,
                    _dir, 90f, _age < _ignoreFor ? _ignore : null)
                : Combat.BestFoe(_caster, pos,
                    Mathf.Min(20f, BlackForestConfig.SeekerAcquireRange.Value), _dir,
                    Mathf.Max(60f, BlackForestConfig.SeekerAcquireCone.Value));
        }

        // Wisps launch already aimed and fly straight for their first quarter second.
        if (!Small || _age >= 0.25f)
        {
            if (_target != null)
            {
                Vector3 to = _target.GetCenterPoint() - pos;
                float dist = to.magnitude;
                // Terminal guidance: the tighter the lead gets, the more the turn rate climbs, so
                // the seeker settles onto its mark rather than very nearly hitting it.
                float turn = BaseTurn + BlackForestConfig.SeekerTerminal.Value / Mathf.Max(0.5f, dist);
                // Example: base turn 2 and terminal 4 give 2 + 4/8 = 2.5 at 8 m, and 2 + 4/0.5 =
                // 10 at 0.5 m or closer. The distance guard keeps to / dist from dividing by
                // almost zero.
                if (dist > 0.001f)
                    _dir = Vector3.RotateTowards(_dir, to / dist, turn * dt, 0f).normalized;
            }
            else if (Small)
            {
                // A wisp that comes up empty drifts upward and eventually fizzles.
                _dir = Vector3.RotateTowards(_dir, Vector3.up, 0.6f * dt, 0f);
            }
        }

        float step = Speed * dt;
        Vector3 next = pos + _dir * step;
        // Foes are tested against the whole segment from pos to next before walls are checked, so
        // a foe standing in front of a wall is still struck.
        foreach (var c in Combat.FoesNear(_caster, pos, 6f))
        {
            // The foe this wisp split off cannot be struck while _age is under _ignoreFor.
            if (c == _ignore && _age < _ignoreFor) continue;
            if (BodyDistance(c, pos, next) <= c.GetRadius() + HitRadius) { Hit(c); return; }
        }
        // A sphere cast instead of a plain ray, so the orb's hull is checked against walls.
        if (Physics.SphereCast(pos, 0.12f, _dir, out RaycastHit wall, step, BlackForestSpells.SolidMask))
        {
            // A wisp that blunders into a wall shortly after it left its parent seeker is deflected
            // back out instead of dying.
            if (Small && _age < SplinterGrace)
            {
                // The wisp reflects off the wall with an upward bias and is placed 0.2 m out along
                // the normal, so next frame's sphere cast does not start inside the wall.
                _dir = (Vector3.Reflect(_dir, wall.normal) + Vector3.up * 0.4f).normalized;
                transform.position = wall.point + wall.normal * 0.2f;
                transform.rotation = Quaternion.LookRotation(_dir);
                return;
            }
            transform.position = wall.point;
            Fizzle();
            return;
        }
        transform.position = next;
        transform.rotation = Quaternion.LookRotation(_dir);
    }

    /// <summary>Closest distance between a segment and a target's capsule — not just its centre.</summary>
    private static float BodyDistance(Character c, Vector3 a, Vector3 b)
    {
        float r = c.GetRadius();
        // The body axis runs from r above the feet to r below the top. Max keeps the top no lower
        // than the bottom for short bodies, which gives a zero-length axis that the t = 0 branch
        // handles.
        Vector3 low = c.transform.position + Vector3.up * r, high = c.transform.position + Vector3.up * Mathf.Max(r, c.GetHeight() - r);
        float best = float.MaxValue;
        // Five samples along the segment (0, 0.25, 0.5, 0.75, 1) approximate the closest approach.
        for (int i = 0; i <= 4; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, i / 4f), seg = high - low;
            float t = seg.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - low, seg) / seg.sqrMagnitude) : 0f;
            best = Mathf.Min(best, (p - (low + seg * t)).magnitude);
        }
        return best;
    }

    /// <summary>Applies blunt damage, splits into wisps if this was the big seeker, and finishes.</summary>
    private void Hit(Character foe)
    {
        Vector3 p = transform.position;
        var dmg = new HitData.DamageTypes { m_blunt = (Small ? SmallBlunt : BigBlunt) * _power };
        Combat.Hit(_caster, foe, dmg, foe.GetCenterPoint(), _dir, Small ? 1f : 4f, Small ? 0.4f : 1f, Skills.SkillType.ElementalMagic);
        if (Small) SpellFx.Burst("wispseeker_hit", p, Quaternion.LookRotation(_dir));
        else { SpellFx.Burst("wispseeker_split", p, Quaternion.LookRotation(_dir)); Split(foe, p); }
        Finish();
    }

    /// <summary>Fans out all wisps, homing the nearest others and assigning every extra one to the hit foe, for a rough ring.</summary>
    private void Split(Character hitFoe, Vector3 p)
    {
        int count = BlackForestConfig.WispCount.Value;
        // A count of zero or less releases no wisps, and the seeker simply ends.
        if (count <= 0) return;
        // Each wisp takes a different nearby foe, nearest first; any left over go back at the one
        // that was hit.
        float range = BlackForestConfig.WispRange.Value;
        var targets = Combat.FoesNear(_caster, p, range)
            .Where(c => c != hitFoe && !c.IsDead())
            .OrderBy(c => (c.GetCenterPoint() - p).sqrMagnitude).Take(count).ToList();
        Vector3 flat = Vector3.ProjectOnPlane(_dir, Vector3.up);
        // A straight up or down flight has no horizontal part, so the ring orientation falls back
        // to the caster's facing, then world forward.
        if (flat.sqrMagnitude < 0.0001f) flat = _caster != null ? _caster.transform.forward : Vector3.forward;
        flat.Normalize();
        // The ring is released at least 0.6 m above the floor so the wisps do not spawn grazing it.
        Vector3 origin = hitFoe.GetCenterPoint();
        float floor = BlackForestSpells.Floor(origin, 0.5f, 5f).y;
        origin.y = Mathf.Max(origin.y, floor + 0.6f);
        var log = new System.Text.StringBuilder();
        int born = 0;
        for (int i = 0; i < count; i++)
        {
            // Example: with 4 wisps the ring directions sit at 60°, 150°, 240° and 330° from the
            // flight heading.
            Vector3 ring = Quaternion.AngleAxis(60f + i * 360f / count, Vector3.up) * flat;
            // Adding HitRadius (0.35) upward tilts each wisp about 19° above the horizontal.
            Vector3 dir = (ring + Vector3.up * HitRadius).normalized;
            // When there are fewer other foes than wisps, the extra wisps go to the foe that was
            // hit.
            Character tgt = i < targets.Count ? targets[i] : hitFoe;
            // Spawn points sit 0.6 m outside the hit foe's radius, so the ring starts clear of its
            // body.
            Vector3 at = origin + ring * (hitFoe.GetRadius() + 0.6f);
            // Pull the spawn point back from any wall in between so wisps do not spawn embedded.
            if (Physics.Linecast(origin, at, out RaycastHit wall, BlackForestSpells.SolidMask)) at = wall.point - ring * 0.15f;
            // Each spawn point is kept at least 0.4 m above the ground beneath it.
            at.y = Mathf.Max(at.y, BlackForestSpells.Floor(at, 0.5f, 5f).y + 0.4f);
            var go = Instantiate(BlackForestSpells.WispPrefab, at, Quaternion.LookRotation(dir));
            var w = go != null ? go.GetComponent<WispSeeker>() : null;
            // A spawned object without a WispSeeker is destroyed and skipped, so born counts only
            // working wisps.
            if (w == null) { if (go != null) BlackForestSpells.Kill(go); continue; }
            // Small must be set before Init, so Init skips the big seeker's own acquisition and
            // the 60° check.
            w.Small = true;
            // Even a wisp sent back at the hit foe cannot strike it during its first 0.35 s.
            w.Init(_caster, _power, dir, tgt, hitFoe, HitRadius);
            born++;
            log.Append(i == 0 ? "" : ", ").Append(tgt != null ? tgt.m_name : "none");
        }
        Log.Verbose($"Wisp Seeker split on {hitFoe.m_name}: {born}/{count} wisps after {log} ({targets.Count} other foe(s) in {range:0} m)");
    }

    /// <summary>Fades with a small burst and ends without impact.</summary>
    private void Fizzle()
    {
        SpellFx.Burst("wispseeker_hit", transform.position, Quaternion.LookRotation(_dir), Small ? 0.6f : 1f);
        Finish();
    }

    /// <summary>Marks inactive and destroys the orb so it stops homing or dealing damage.</summary>
    private void Finish()
    {
        // Clearing _active stops homing and damage in any Update that still runs before the object
        // is gone.
        _active = false;
        ZNetScene.instance.Destroy(gameObject);
    }
}
