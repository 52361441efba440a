// Stand-in for the game's Character: health, faction, damage and death, a plain body on the ground.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_runSpeed = 7f;
    public float m_speed = 4f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    [SerializeField] private float m_staggerDamageFactor = 0.5f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected CapsuleCollider m_collider;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected bool m_attackHold;
    protected bool m_secondaryAttackHold;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_dead;
    protected bool m_tamed;
    protected int m_level = 1;
    protected float m_maxHealth;
    protected float m_currentHealth;
    protected bool m_groundContact = true;
    protected float m_maxAirAltitude = -10000f;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected bool m_inDodge;
    protected bool m_inMinorAction;
    protected bool m_attached;
    protected bool m_swimming;
    protected Vector3 m_moveDir;
    protected bool m_run;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        m_maxHealth = m_health;
        m_currentHealth = m_health;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_level = zdo.GetInt("level", m_level);
            m_tamed = zdo.GetBool("tamed", m_tamed);
            m_maxHealth = m_health * m_level;
            m_currentHealth = zdo.GetFloat("health", m_maxHealth);
        }
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_dead) return;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        float threshold = GetMaxHealth() * m_staggerDamageFactor;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - threshold / 5f * dt);
        UpdateBody(dt);
    }

    // The engine moves the body (gravity, ground); this tracks ground contact, falls and landing, walking and friction.
    private void UpdateBody(float dt)
    {
        if (m_body == null || m_body.isKinematic || m_attached) return;
        Vector3 p = transform.position;
        Vector3 v = m_body.linearVelocity;
        float ground = GroundHeight(p);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
        m_swimming = p.y < water - 1.4f;
        bool onGround = p.y <= ground + 0.05f && v.y <= 0.01f;
        if (!onGround)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, p.y);
            if (m_swimming) m_maxAirAltitude = p.y;
        }
        else
        {
            if (!m_groundContact) Land(p.y);
            m_maxAirAltitude = p.y;
            v.x *= Mathf.Max(0f, 1f - 10f * dt);
            v.z *= Mathf.Max(0f, 1f - 10f * dt);
            if (m_moveDir.sqrMagnitude > 0f && CanMove())
            {
                float speed = (m_run ? m_runSpeed : m_speed) * GetAttackSpeedFactorMovement();
                m_seman.ModifySpeed(speed, ref speed);
                Vector3 mv = m_moveDir.normalized * speed;
                v.x = mv.x; v.z = mv.z;
            }
            m_body.linearVelocity = v;
        }
        m_groundContact = onGround;
    }

    private static float GroundHeight(Vector3 p) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;

    private void Land(float y)
    {
        float fall = Mathf.Max(0f, m_maxAirAltitude - y);
        m_maxAirAltitude = y;
        if (fall <= 4f) return;
        HitData hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        m_seman.ModifyFallDamage(hit.m_damage.m_damage, ref hit.m_damage.m_damage);
        if (hit.m_damage.m_damage > 0f) Damage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        // This stub does not check which client owns the character, never lets the target block,
        // and never applies m_backstabBonus; the game's handler runs on the owner only, tries a
        // block for blockable hits and can multiply the damage by the backstab bonus.
        if (hit == null || IsDead() || (hit.m_dodgeable && IsDodgeInvincible())) return;
        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out _);
        float total = hit.GetTotalDamage();
        if (m_body != null && hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0f)
            m_body.linearVelocity += hit.m_dir.normalized * (hit.m_pushForce / Mathf.Max(0.1f, m_body.mass));
        AddStaggerDamage((hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_lightning) * hit.m_staggerMultiplier);
        if (hit.m_statusEffectHash != 0 && total > 0f) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
        if (total <= 0f) return;
        if (m_baseAI != null) m_baseAI.OnDamaged(total, attacker);
        m_onDamaged?.Invoke(total, attacker);
        SetHealth(GetHealth() - total);
    }

    private void AddStaggerDamage(float damage)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            m_staggerTimer = 1.2f;
        }
    }

    public virtual HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        m_onDeath?.Invoke();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>
    /// showText is ignored here; in the game it shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Min(health, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", m_currentHealth);
        if (m_currentHealth <= 0f) OnDeath();
    }

    public float GetHealth() => m_currentHealth;
    public virtual float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; if (m_currentHealth > health) m_currentHealth = health; }
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(0.001f, GetMaxHealth());
    public virtual bool IsDead() => m_dead;

    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        SetMaxHealth(m_health * level);
        m_currentHealth = GetMaxHealth();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level);
    }

    public void ForceJump(Vector3 vel, bool resetGroundCheck = true)
    {
        if (m_body == null) return;
        m_body.linearVelocity = vel;
        m_groundContact = false;
        if (resetGroundCheck) m_maxAirAltitude = transform.position.y;
    }

    public float GetHeight() => m_collider != null ? m_collider.height * transform.localScale.y : 1.8f;
    public float GetRadius() => m_collider != null ? m_collider.radius * transform.localScale.x : 0.4f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);
    public Vector3 GetLookDir() => m_lookDir;

    /// <summary>Direction from a point toward what the eyes look at (the first body hit along the look, else 50 m ahead).</summary>
    public Vector3 GetAimDir(Vector3 fromPoint)
    {
        Vector3 eye = GetEyePoint();
        Vector3 target = eye + m_lookDir * 50f;
        float best = 50f;
        foreach (RaycastHit h in Physics.RaycastAll(eye, m_lookDir, 50f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.distance >= best) continue;
            best = h.distance;
            target = h.point;
        }
        return (target - fromPoint).normalized;
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed);
    }

    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsAttached() => m_attached;
    public bool InInterior() => transform.position.y > 3000f;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => m_inDodge;
    public virtual bool InMinorAction() => m_inMinorAction;
    public virtual bool InPlaceMode() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsTeleporting() => false;
    public bool CanMove() => !IsStaggering() && !IsDead() && !m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual float GetAttackSpeedFactorMovement() => 1f;

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual void AddEitr(float v) { }
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill));
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}
