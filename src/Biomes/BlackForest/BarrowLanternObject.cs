using System.Collections.Generic;
using System.Linq;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest;

/// <summary>
/// The placed barrow light: drains undead within its radius and heals its caster for each one drained.
/// </summary>
internal class BarrowLanternObject : MonoBehaviour
{
    /// <summary>Seconds the lantern burns before going out on its own (config).</summary>
    public static float Life => BlackForestConfig.LanternDuration.Value;
    /// <summary>Metres around the lantern the light and the drain reaches (config).</summary>
    public static float Radius => BlackForestConfig.LanternRadius.Value;
    /// <summary>Seconds between drain ticks (config).</summary>
    public static float Tick => BlackForestConfig.LanternTick.Value;
    /// <summary>Spirit damage per drain tick (config).</summary>
    public static float Spirit => BlackForestConfig.LanternSpirit.Value;
    /// <summary>Health restored to the caster per undead drained each tick (config).</summary>
    public static float HealPer => BlackForestConfig.LanternHeal.Value;

    private ZNetView _nview;
    /// <summary>The caster the lantern belongs to.</summary>
    private Character _caster;
    private float _power = 1f;
    private float _age;
    /// <summary>
    /// The first drain comes one Tick after placement, not at once. Tick is read when the object is
    /// created.
    /// </summary>
    private float _nextTick = Tick;
    private float _nextScan;
    private bool _active;
    private bool _ended;
    private readonly Dictionary<Character, GameObject> _streams = new();

    /// <summary>
    /// Shared across all lanterns, mapping each caster to their current lantern object.
    /// </summary>
    private static readonly Dictionary<Character, GameObject> ByCaster = new();

    /// <summary>Float point of the fx, 1.5m above the object's origin.</summary>
    private Vector3 FloatPoint => transform.position + Vector3.up * 1.5f;

    /// <summary>Destroys the caster's previous lantern if it is still alive, enforcing one lantern per caster.</summary>
    public static void ReplaceOld(Character caster)
    {
        if (caster != null && ByCaster.TryGetValue(caster, out var old) && old != null)
        {
            var prev = old.GetComponent<BarrowLanternObject>();
            // Expire does nothing on a client that does not own the old lantern.
            if (prev != null) prev.Expire();
        }
    }

    /// <summary>Caches the owner's ZNetView so the host can run timers for its objects.</summary>
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    /// <summary>Wires the lantern fx and scales its ground ring to the configured radius.</summary>
    private void Start()
    {
        var fx = SpellFx.BuildLocal("barrowlantern", transform);
        // The ring is built for a 6 m radius; scale it to the configured one.
        foreach (var t in fx.GetComponentsInChildren<Transform>(true))
            if (t.name == "radius_ring") t.localScale *= Radius / 6f;
    }

    /// <summary>Binds the lantern to its caster as their current lantern.</summary>
    public void Init(Character caster, float power)
    {
        _caster = caster;
        _power = power;
        _active = true;
        // This overwrites any earlier entry, so the newest lantern is the caster's current one.
        ByCaster[caster] = gameObject;
    }

    /// <summary>Keeps the drain streams current on every client; only the ZNetView owner runs the timers, damage and healing.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        // Streams run before the owner check, so every client draws them.
        UpdateStreams();
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        // An inactive lantern expires after 3 s.
        if (!_active) { if (_age > 3f) Expire(); return; }
        if (_age >= Life || _caster == null) { Expire(); return; }
        if (_age < _nextTick) return;
        // The schedule advances by Tick from the last due time, not from _age. After a long frame,
        // the missed ticks fire one per frame until it catches up.
        _nextTick += Tick;

        // Only undead are drained.
        int caught = 0;
        // The search centre is 1 m above the lantern's origin.
        foreach (var c in Combat.FoesNear(_caster, transform.position + Vector3.up, Radius))
        {
            if (!BlackForestSpells.IsUndead(c)) continue;
            var dmg = new HitData.DamageTypes { m_spirit = Spirit * _power };
            Combat.Hit(_caster, c, dmg, c.GetCenterPoint(),
                c.GetCenterPoint() - FloatPoint, 0f, 0.1f, Skills.SkillType.ElementalMagic);
            // Each undead counted adds one share to the heal below. Example: 3 undead with heal 2
            // and power 1.5 restore 9.
            caught++;
        }
        // The caster is healed per undead drained, only while within 1.5 radii of the lantern.
        if (caught > 0 && !_caster.IsDead() &&
            (_caster.transform.position - transform.position).magnitude < Radius * 1.5f)
            _caster.Heal(HealPer * caught * _power, true);
    }

    /// <summary>Every half-second adds a drain stream to each undead in range and removes stale ones; every frame aims each stream at the lantern.</summary>
    private void UpdateStreams()
    {
        if (Time.time >= _nextScan)
        {
            // The visual scan runs every 0.5 s over all characters, not only the caster's foes. It
            // reaches 0.5 m beyond the drain radius.
            _nextScan = Time.time + 0.5f;
            var near = new HashSet<Character>();
            foreach (var c in Character.GetAllCharacters())
                if (!c.IsDead() && BlackForestSpells.IsUndead(c) &&
                    (c.GetCenterPoint() - transform.position).magnitude <= Radius + 0.5f) near.Add(c);
            // Keys are copied to a list first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var stale in _streams.Keys.Where(k => k == null || !near.Contains(k)).ToList())
            {
                if (_streams[stale] != null) Destroy(_streams[stale]);
                _streams.Remove(stale);
            }
            foreach (var c in near)
                if (!_streams.ContainsKey(c))
                    _streams[c] = SpellFx.BuildLocal("barrowlantern_drain", c.transform);
        }
        foreach (var kv in _streams)
        {
            if (kv.Key == null || kv.Value == null) continue;
            Vector3 c = kv.Key.GetCenterPoint();
            Vector3 to = FloatPoint - c;
            kv.Value.transform.position = c;
            if (to.sqrMagnitude > 0.001f) kv.Value.transform.rotation = Quaternion.LookRotation(to);
            // Cancel the body's scale so the stream keeps its width and its length spans the
            // distance to the lantern.
            Vector3 s = kv.Key.transform.lossyScale;
            // Example: an undead with lossyScale 2 that is 5 m from the lantern gets a local scale
            // of (0.5, 0.5, 2.5), which is world width 1 and length 5.
            kv.Value.transform.localScale = new Vector3(
                1f / Mathf.Max(0.01f, s.x), 1f / Mathf.Max(0.01f, s.y),
                to.magnitude / Mathf.Max(0.01f, s.z));
        }
    }

    /// <summary>Destroys the lantern once, with a final burst, and unregisters it if it is still the caster's current one. Owner only.</summary>
    public void Expire()
    {
        // This guards against expiring twice, since both Update and ReplaceOld can call it.
        if (_ended) return;
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        _ended = true;
        SpellFx.Burst("barrowlantern_expire", FloatPoint, Quaternion.identity, 1f, 2.5f);
        // The entry is removed only while it still points at this lantern, so an old lantern
        // expiring does not unregister its replacement.
        if (_caster != null && ByCaster.TryGetValue(_caster, out var cur) && cur == gameObject) ByCaster.Remove(_caster);
        ZNetScene.instance.Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Streams are parented to the undead, not the lantern, so they must be destroyed here on
        // every client.
        foreach (var s in _streams.Values) if (s != null) Destroy(s);
        _streams.Clear();
    }
}
