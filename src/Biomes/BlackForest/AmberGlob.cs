using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest;

/// <summary>
/// The Amber Entomb shot: a heavy lump of resin arcing under gravity. On contact the target takes it
/// point-blank and <see cref="AmberEntombSpell"/> encases it.
/// </summary>
internal class AmberGlob : MonoBehaviour
{
    /// <summary>Seconds before an unused glob lands or vanishes.</summary>
    public const float Life = 4f;

    /// <summary>Blunt hit on contact (config).</summary>
    public static float HitBlunt => BlackForestConfig.GlobBlunt.Value;
    /// <summary>m/s² it falls while airborne (config).</summary>
    public static float Gravity => BlackForestConfig.GlobGravity.Value;

    private ZNetView _nview;
    private Character _caster;
    private float _power = 1f;
    private float _age;
    private Vector3 _vel;
    private bool _active;

    /// <summary>Caches the owner's ZNetView.</summary>
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    /// <summary>Launches with a bit of upward kick and its caller's scaling.</summary>
    public void Init(Character caster, float power, Vector3 aim)
    {
        _caster = caster;
        _power = power;
        _active = true;
        // Example: a speed of 20 aimed level starts at 20 m/s forward and 3.5 m/s up. At 9.8 m/s²
        // of gravity it peaks after about 0.36 s.
        _vel = aim.normalized * BlackForestConfig.GlobSpeed.Value + Vector3.up * 3.5f;
    }

    /// <summary>Falls, sweeps for a body each frame, and lands if it runs out of time or hits the ground.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        // _age advances on every client, but only the owner moves the glob, hits with it and
        // destroys it.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        if (!_active) { if (_age > 2f) ZNetScene.instance.Destroy(gameObject); return; }
        // On timeout or when the caster is gone, the glob lands where it is, and that can still
        // catch a foe within 1.6 m.
        if (_age > Life || _caster == null) { Land(transform.position); return; }

        // Gravity is applied before this frame's move, so the sweep uses the updated velocity.
        _vel += Vector3.down * Gravity * dt;
        Vector3 pos = transform.position;
        foreach (var c in Combat.FoesNear(_caster, pos, 5f))
        {
            // Contact is measured from the foe's centre point plus 0.4 m. It is checked before the
            // wall cast, so a foe against a wall is still hit.
            if ((c.GetCenterPoint() - pos).magnitude <= c.GetRadius() + 0.4f) { Stick(c); return; }
        }
        Vector3 next = _vel * dt;
        if (Physics.SphereCast(pos, 0.12f, next.normalized, out RaycastHit hit, next.magnitude,
            BlackForestSpells.SolidMask)) { Land(hit.point); return; }

        transform.position = pos + next;
        if (_vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(_vel);
    }

    /// <summary>Deals the contact hit, then entombs the foe.</summary>
    private void Stick(Character foe)
    {
        var dmg = new HitData.DamageTypes { m_blunt = HitBlunt * _power };
        Combat.Hit(_caster, foe, dmg, foe.GetCenterPoint(), _vel, 0f, 0.5f, Skills.SkillType.BloodMagic);
        AmberEntombSpell.Apply(_caster, foe, _power);
        Finish();
    }

    /// <summary>A glob on the ground still catches a target right next to the impact.</summary>
    private void Land(Vector3 p)
    {
        // The glob looks for a foe within 1.6 m of the impact point, so a near miss still entombs.
        var foe = Combat.BestFoe(_caster, p, 1.6f, null, 40f);
        if (foe != null) Stick(foe);
        else { SpellFx.Burst("amberentomb_splat", p, Quaternion.identity, 1f, 2f); Finish(); }
    }

    private void Finish()
    {
        _active = false;
        ZNetScene.instance.Destroy(gameObject);
    }
}
