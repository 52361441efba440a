// Stand-in for the game's projectiles and damage areas (IProjectile, Projectile, Aoe).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_canHitWater;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_hitNoise = 50f;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public ItemDrop m_spawnItem;
    public Skills.SkillType m_skill;
    public float m_raiseSkillAmount = 1f;

    private ZNetView m_nview;
    private Character m_owner;
    private Vector3 m_vel = Vector3.zero;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;
    private Character m_hitCharacter;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetTooltipString(int itemQuality) => "";

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_skill = hitData.m_skill;
            m_raiseSkillAmount = hitData.m_skillRaiseAmount;
        }
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    private void FixedUpdate()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Remove(); return; }
        if (m_didHit) return;
        m_vel += Vector3.down * (m_gravity * dt);
        if (m_drag > 0f) m_vel *= Mathf.Max(0f, 1f - m_drag * dt);
        Vector3 from = transform.position;
        Vector3 step = m_vel * dt;
        float dist = step.magnitude;
        if (dist <= 0f) return;
        Vector3 dir = step / dist;

        float best = dist;
        Character hitChar = null;
        Collider hitCol = null;
        Vector3 hitPoint = from + step, normal = -dir;
        bool found = false, water = false;
        // Characters are found by testing nine sample points along the step (one every eighth of
        // it) against an upright capsule for each character, not by a physics cast. A fast step
        // can therefore pass a thin character between samples. The game's projectile casts against
        // colliders instead.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_owner || c.IsDead()) continue;
            float d = HitCapsule(from, dir, dist, c);
            if (d >= 0f && d < best) { best = d; hitChar = c; hitCol = c.GetComponent<Collider>(); hitPoint = from + dir * d; normal = -dir; found = true; }
        }
        // This cast covers every layer (~0) and skips any collider that belongs to a Character, so
        // characters are hit only by the sampled test above. The game limits its cast to a layer
        // mask.
        foreach (RaycastHit h in Physics.RaycastAll(from, dir, dist, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.distance >= best || h.collider.transform.IsChildOf(transform)) continue;
            Character c = h.collider.GetComponentInParent<Character>();
            if (c != null) continue;
            best = h.distance; hitChar = null; hitCol = h.collider; hitPoint = h.point; normal = h.normal; found = true;
        }
        Vector3 end = from + dir * best;
        if (!found && ZoneSystem.instance != null)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(end);
            if (end.y < ground) { hitPoint = new Vector3(end.x, ground, end.z); normal = Vector3.up; found = true; }
            else if (m_canHitWater && end.y < ZoneSystem.instance.m_waterLevel) { hitPoint = new Vector3(end.x, ZoneSystem.instance.m_waterLevel, end.z); normal = Vector3.up; found = water = true; }
        }
        transform.position = found ? hitPoint : end;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
        if (found)
        {
            m_hitCharacter = hitChar;
            OnHit(hitCol, hitPoint, water, normal);
        }
    }

    // Distance along the step where it enters the character's upright capsule, or -1.
    private float HitCapsule(Vector3 from, Vector3 dir, float dist, Character c)
    {
        float r = c.GetRadius() + m_rayRadius;
        Vector3 bottom = c.transform.position, top = bottom + Vector3.up * c.GetHeight();
        const int n = 8;
        for (int i = 0; i <= n; i++)
        {
            float s = dist * i / n;
            Vector3 p = from + dir * s;
            float y = Mathf.Clamp(p.y, bottom.y, top.y);
            Vector3 axis = new Vector3(bottom.x, y, bottom.z);
            if ((p - axis).magnitude <= r) return s;
        }
        return -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        Character character = m_hitCharacter != null ? m_hitCharacter : collider != null ? collider.GetComponentInParent<Character>() : null;
        m_hitCharacter = null;
        if (character != null && character == m_owner) return;
        m_didHit = true;
        if (water) m_hitWaterEffects.Create(hitPoint, Quaternion.identity);
        else m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_aoe > 0f) DoAoe(hitPoint);
        else if (character != null) DamageCharacter(character, hitPoint);
        else if (collider != null)
        {
            HitData hit = MakeHit(hitPoint);
            Destructible des = collider.GetComponentInParent<Destructible>();
            if (des != null) des.Damage(hit);
            MineRock5 rock = collider.GetComponentInParent<MineRock5>();
            if (rock != null) rock.Damage(hit);
        }
        SpawnOnHit(hitPoint, normal);
        bool stay = character != null ? m_stayAfterHitDynamic : m_stayAfterHitStatic;
        if (stay) { m_ttl = Mathf.Min(m_ttl, m_stayTTL); m_vel = Vector3.zero; }
        else Remove();
    }

    private HitData MakeHit(Vector3 point)
    {
        HitData hit = new HitData
        {
            m_damage = m_damage.Clone(), m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_point = point,
            m_dir = m_vel.normalized, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_ranged = true, m_skill = m_skill,
            m_skillRaiseAmount = m_raiseSkillAmount, m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode(),
        };
        if (m_originalHitData != null) { m_originalHitData.m_point = point; hit.m_staggerMultiplier = m_originalHitData.m_staggerMultiplier; hit.m_itemLevel = m_originalHitData.m_itemLevel; hit.m_skillLevel = m_originalHitData.m_skillLevel; }
        hit.SetAttacker(m_owner);
        return hit;
    }

    private void DamageCharacter(Character c, Vector3 point)
    {
        c.Damage(MakeHit(point));
        if (m_owner != null && m_raiseSkillAmount > 0f) m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
    }

    private void DoAoe(Vector3 point)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
            if (c != m_owner && !c.IsDead() && Vector3.Distance(c.GetCenterPoint(), point) <= m_aoe + c.GetRadius()) DamageCharacter(c, point);
    }

    private void SpawnOnHit(Vector3 point, Vector3 normal)
    {
        if (m_spawnOnHit != null && UnityEngine.Random.value <= m_spawnOnHitChance) Spawn(m_spawnOnHit, point, normal);
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
            for (int i = 0; i < m_randomSpawnOnHitCount; i++)
                Spawn(m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)], point, normal);
        if (m_spawnItem != null) Instantiate(m_spawnItem.gameObject, point + normal * 0.2f, transform.rotation);
    }

    private void Spawn(GameObject prefab, Vector3 point, Vector3 normal)
    {
        if (prefab == null) return;
        Quaternion rot = m_vel.sqrMagnitude > 0f ? Quaternion.LookRotation(m_vel) : transform.rotation;
        GameObject go = Instantiate(prefab, point, rot);
        go.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
    }

    private void Remove()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public float m_attackForce;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_hitOwner;
    public bool m_useAttackSettings = true;
    public string m_statusEffect = "";
    public EffectList m_hitEffects = new EffectList();

    private ZNetView m_nview;
    private Character m_owner;
    private float m_hitTimer;
    private Skills.SkillType m_skill;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitTimer = 0f;
    }

    public string GetTooltipString(int itemQuality) => "";

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null && m_useAttackSettings)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_skill = hitData.m_skill;
        }
    }

    private void FixedUpdate()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        m_hitTimer -= dt;
        if (m_hitTimer <= 0f)
        {
            m_hitTimer = m_hitInterval > 0f ? m_hitInterval : float.MaxValue;
            Vector3 c0 = transform.position;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c.IsDead() || (c == m_owner && !m_hitOwner)) continue;
                if (m_owner != null && c != m_owner && !BaseAI.IsEnemy(m_owner, c)) continue;
                if (Vector3.Distance(c.GetCenterPoint(), c0) > m_radius + c.GetRadius()) continue;
                HitData hit = new HitData
                {
                    m_damage = m_damage.Clone(), m_pushForce = m_attackForce, m_point = c.GetCenterPoint(), m_dir = (c.GetCenterPoint() - c0).normalized,
                    m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_skill = m_skill,
                    m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode(),
                };
                hit.SetAttacker(m_owner);
                m_hitEffects.Create(hit.m_point, Quaternion.identity);
                c.Damage(hit);
            }
        }
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }
}
