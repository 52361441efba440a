/*
 * Runs a networked beam that moves forward from its transform. The owner advances it every frame,
 * hits the foes it passes in order of distance, stops early once the pierce count is reached, and
 * at the end marks foes near the stop point that are in line of sight. Init writes length, speed,
 * width and the end ping to the ZDO. Start, on every client, reads those values back to build an
 * EchoWaveLook, and Update on each client follows the ZDO "end" key so the visual stops where the
 * owner's beam stopped. About a second after finishing, the owner removes the object through
 * ZNetScene.
 */
using System.Collections.Generic;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Mistlands;

internal class EchoWave : MonoBehaviour
{
    private ZNetView _nview;
    private Character _caster;
    private float _power = 1f;
    private float _age;
    private float _dist;
    /// <summary>
    /// A value of -1 means not finished; Finish sets it to the current age.
    /// </summary>
    private float _doneAt = -1f;
    private float _end;
    private float _speed;
    private float _width;
    private bool _active;
    /// <summary>
    /// Each foe is hit at most once per wave, and the size of this set is what the pierce limit
    /// counts.
    /// </summary>
    private readonly HashSet<Character> _struck = new HashSet<Character>();
    private EchoWaveLook _look;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Stores length, speed, width and end ping on the ZDO so every client draws the same wave.
    /// </summary>
    public void Init(Character caster, float power, float length)
    {
        _caster = caster;
        _power = power;
        _active = true;
        // Lengths are floored, so 0.2 becomes 0.5; speed is at least 1 and width at least 0.1.
        _end = Mathf.Max(0.5f, length);
        _speed = Mathf.Max(1f, MistlandsConfig.EchoSpeed.Value);
        _width = Mathf.Max(0.1f, MistlandsConfig.EchoWidth.Value);
        if (_nview == null || !_nview.IsValid()) return;
        ZDO z = _nview.GetZDO();
        z.Set("len", _end);
        z.Set("spd", _speed);
        z.Set("wid", _width);
        // -1 marks "not stopped early"; Sweep writes the real stop distance here when the pierce
        // limit is hit.
        z.Set("end", -1f);
        z.Set("ping", MistlandsConfig.EchoEndPing.Value);
    }

    private void Start()
    {
        if (_nview == null || !_nview.IsValid()) return;
        ZDO z = _nview.GetZDO();
        // If the ZDO lacks these keys, the look uses the defaults 20 length, 28 speed, 1.2 width
        // and no end ping.
        _look = EchoWaveLook.Create(transform.position, transform.forward,
            z.GetFloat("len", 20f), z.GetFloat("spd", 28f),
            z.GetFloat("wid", 1.2f), z.GetFloat("ping", 0f));
    }

    private void Update()
    {
        // Only the owner sweeps; everyone else follows the end point from the ZDO.
        _age += Time.deltaTime;
        if (_nview == null || !_nview.IsValid()) return;
        if (_look != null)
        {
            float end = _nview.GetZDO().GetFloat("end", -1f);
            if (end >= 0f) _look.StopAt(end);
        }
        if (!_nview.IsOwner()) return;
        // A wave that never got Init stays inactive and is removed once it is 3 seconds old.
        if (!_active) { if (_age > 3f) Kill(); return; }
        // After Finish, the wave lingers one more second before removal.
        if (_doneAt >= 0f) { if (_age > _doneAt + 1f) Kill(); return; }
        if (_caster == null) { Kill(); return; }
        float from = _dist;
        // With speed 28 and a frame of 0.02 s, the beam grows by 0.56 units, capped at _end.
        _dist = Mathf.Min(_end, _dist + _speed * Time.deltaTime);
        Sweep(from, _dist);
        if (_dist >= _end - 0.001f) Finish();
    }

    /// <summary>
    /// Everyone between the two ends of this stretch of beam is hit, in the order the beam reaches
    /// them, and the beam stops at the one that empties the counter.
    /// </summary>
    private void Sweep(float from, float to)
    {
        Vector3 a = transform.position + transform.forward * from;
        Vector3 b = transform.position + transform.forward * to;
        // The search radius covers half the stretch plus the width plus a 3-unit margin around its
        // midpoint. For example, 0 to 0.56 with width 1.2 gives 0.28 + 1.2 + 3 = 4.48; the exact
        // body test follows.
        float reach = (to - from) * 0.5f + _width + 3f;
        var hits = new List<KeyValuePair<float, Character>>();
        foreach (Character foe in Combat.FoesNear(_caster, (a + b) * 0.5f, reach))
        {
            if (foe == null || foe.IsDead() || _struck.Contains(foe)) continue;
            // The foe counts only if the beam stretch passes within width plus body radius of the
            // foe's body axis.
            if (BodyDistance(foe, a, b) > _width + foe.GetRadius()) continue;
            // The key is the foe's distance along the beam from its origin; it is used for sorting
            // and as the stop distance.
            hits.Add(new KeyValuePair<float, Character>(Vector3.Dot(foe.GetCenterPoint() - transform.position, transform.forward), foe));
        }
        if (hits.Count == 0) return;
        hits.Sort(delegate(KeyValuePair<float, Character> x, KeyValuePair<float, Character> y) { return x.Key.CompareTo(y.Key); });
        int pierce = MistlandsConfig.EchoPierce.Value;
        foreach (var foe in hits)
        {
            Strike(foe.Value, transform.forward);
            // A pierce value of 0 or less means no limit. The count includes foes struck in
            // earlier frames: with pierce 2, one foe hit last frame and the first foe hit now
            // stops the beam at that foe.
            if (pierce > 0 && _struck.Count >= pierce)
            {
                // The stop point is clamped to between 0.3 and the current end. Setting _dist to
                // it makes Update call Finish this same frame, and the ZDO write lets other
                // clients stop their look there.
                _end = Mathf.Clamp(foe.Key, 0.3f, _end);
                _dist = _end;
                _nview.GetZDO().Set("end", _end);
                if (_look != null) _look.StopAt(_end);
                return;
            }
        }
    }

    /// <summary>
    /// A foe this beam has gone through once: blunt plus spirit damage.
    /// </summary>
    private void Strike(Character foe, Vector3 dir)
    {
        _struck.Add(foe);
        var dmg = new HitData.DamageTypes
        {
            m_blunt = MistlandsConfig.EchoBlunt.Value * _power,
            m_spirit = MistlandsConfig.EchoSpirit.Value * _power
        };
        // Both damage types scale with power, so EchoBlunt 10 at power 1.5 deals 15 blunt.
        Combat.Hit(_caster, foe, dmg, foe.GetCenterPoint(), dir, 0f, MistlandsConfig.EchoStagger.Value, Skills.SkillType.ElementalMagic);
        SpellFx.Burst("echopulse_hit", foe.GetCenterPoint(), Quaternion.LookRotation(dir));
        EchoMark.Put(foe);
    }

    /// <summary>
    /// The end of the beam: everything still in earshot of where it stopped and in sight of it is marked.
    /// </summary>
    private void Finish()
    {
        // The time is recorded even when the ping is off, so Update still removes the wave one
        // second later.
        _doneAt = _age;
        Vector3 forward = transform.forward;
        Vector3 c = transform.position + forward * _end;
        float ping = MistlandsConfig.EchoEndPing.Value;
        if (ping <= 0f) return;
        SpellFx.Burst("echopulse_hit", c, Quaternion.LookRotation(forward));
        // A loose search at ping + 2, then an exact test that counts each foe's body radius.
        foreach (Character other in Combat.FoesNear(_caster, c, ping + 2f))
        {
            if (other == null || other.IsDead()) continue;
            Vector3 o = other.GetCenterPoint();
            if ((o - c).magnitude > ping + other.GetRadius()) continue;
            // Sight is checked from 0.3 units back along the beam, just short of the stop point.
            if (!MistlandsSpells.Sees(c - forward * 0.3f, o)) continue;
            EchoMark.Put(other);
        }
    }

    private void Kill()
    {
        _active = false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// Treats the body as a vertical segment from radius up to height − radius above the feet. It
    /// samples the beam stretch every 0.25 units or less (1 to 40 steps), so a 0.56 stretch uses 3
    /// steps and 4 samples. It returns the smallest distance from a sample to the nearest point on
    /// that segment.
    /// </summary>
    private static float BodyDistance(Character c, Vector3 a, Vector3 b)
    {
        float radius = c.GetRadius();
        Vector3 bottom = c.transform.position + Vector3.up * radius;
        // Max keeps the segment from pointing down when the height is under twice the radius; the
        // segment then has zero length and t is 0.
        Vector3 seg = (c.transform.position + Vector3.up * Mathf.Max(radius, c.GetHeight() - radius)) - bottom;
        float best = float.MaxValue;
        int n = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / 0.25f), 1, 40);
        for (int i = 0; i <= n; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, (float)i / n);
            float t = seg.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - bottom, seg) / seg.sqrMagnitude) : 0f;
            best = Mathf.Min(best, (p - (bottom + seg * t)).magnitude);
        }
        return best;
    }
}
