// Stand-in for the game's Attack: one swing copied from the weapon, paid at start, fired at its trigger time.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    /// <summary>
    /// The swing is timed by fixed constants: Update fires the trigger once 0.35 s have passed and
    /// IsDone reports the end at 0.6 s, whereas in the game the trigger and the end of an attack
    /// come from events of the attack animation.
    /// </summary>
    public const float TriggerTime = 0.35f;
    public const float EndTime = 0.6f;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public bool m_useCharacterFacing;
    public float m_launchAngle;
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private BaseAI m_baseAI;
    [NonSerialized] private Rigidbody m_body;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private ItemDrop.ItemData m_ammoItem;
    [NonSerialized] private Character m_target;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_triggered;
    [NonSerialized] private bool m_abort;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool IsDone() => m_abort || m_time >= EndTime;

    /// <summary>
    /// previousAttack and timeSinceLastAttack are ignored here, so no attack chain forms, and
    /// m_ammoItem is never filled; the game's Start uses the previous attack for chaining and looks
    /// up and spends ammo for weapons that need it.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, Character target = null)
    {
        m_character = character;
        m_baseAI = character.GetBaseAI();
        m_body = body;
        m_weapon = weapon;
        m_target = target;
        float stamina = m_attackStamina;
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_staminarequired");
            return false;
        }
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.HaveEitr(eitr))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_eitrrequired");
            return false;
        }
        float health = m_attackHealth + character.GetMaxHealth() * m_attackHealthPercentage / 100f;
        if (health > 0f && character.GetHealth() <= health) return false;
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (health > 0f) character.SetHealth(character.GetHealth() - health);
        Animator anim = character.GetComponentInChildren<Animator>();
        if (anim != null && !string.IsNullOrEmpty(m_attackAnimation)) anim.SetTrigger(m_attackAnimation);
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        m_time = 0f;
        m_triggered = false;
        m_abort = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        if (m_attackEitr <= 0f || character == null) return 0f;
        return m_attackEitr;
    }

    public void Update(float dt)
    {
        if (m_abort) return;
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            if (m_character != null && !m_character.IsDead()) OnAttackTrigger();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
            case AttackType.Area:
                DoMeleeAttack();
                break;
            case AttackType.Projectile:
                for (int i = 0; i < Mathf.Max(1, m_projectileBursts); i++) ProjectileAttackTriggered();
                break;
        }
        if (m_spawnOnTrigger != null)
        {
            GetProjectileSpawnPoint(out Vector3 p, out Vector3 dir);
            GameObject go = UnityEngine.Object.Instantiate(m_spawnOnTrigger, p, Quaternion.LookRotation(dir));
            go.GetComponent<IProjectile>()?.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, MakeHitData(), m_weapon, m_ammoItem);
        }
    }

    /// <summary>The weapon's damage at its quality, scaled by the multiplier, the skill roll and status effects.</summary>
    private HitData MakeHitData()
    {
        HitData hit = new HitData();
        if (m_weapon != null)
        {
            var s = m_weapon.m_shared;
            hit.m_damage = m_weapon.GetDamage();
            hit.m_skill = s.m_skillType;
            hit.m_pushForce = s.m_attackForce * m_forceMultiplier;
            hit.m_itemLevel = (short)m_weapon.m_quality;
            hit.m_toolTier = (short)s.m_toolTier;
        }
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_damage.Modify(m_character.GetRandomSkillFactor(hit.m_skill));
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skillRaiseAmount = m_raiseSkillAmount;
        hit.m_skillLevel = m_character.GetSkillLevel(hit.m_skill);
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    /// <summary>Hits every foe, and every rock, tree or other destructible, within reach and the swing's angle.</summary>
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight;
        float half = m_attackType == AttackType.Area ? 180f : m_attackType == AttackType.Vertical ? 30f : m_attackAngle * 0.5f;
        bool hitAny = false;
        bool Swing(Action<HitData> damage, Vector3 point, float radius, float height)
        {
            Vector3 to = point - origin;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude > m_attackRange + radius || Mathf.Abs(to.y) > height) return false;
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(t.forward, flat) > half) return false;
            HitData hit = MakeHitData();
            hit.m_point = point;
            hit.m_dir = flat.sqrMagnitude > 0.0001f ? flat.normalized : t.forward;
            m_hitEffect.Create(hit.m_point, Quaternion.identity);
            damage(hit);
            return true;
        }
        // Targets are found by scanning every Character and every IDestructible MonoBehaviour by
        // distance, height and angle, with no physics query, layer mask or line-of-sight test,
        // unlike the game, which collects the colliders in reach with physics overlap checks.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_character || c.IsDead()) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, c)) continue;
            hitAny |= Swing(c.Damage, c.GetCenterPoint(), c.GetRadius(), c.GetHeight());
        }
        foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is IDestructible d)) continue;
            Collider col = b.GetComponentInChildren<Collider>();
            hitAny |= Swing(d.Damage, b.transform.position, col != null ? col.bounds.extents.x : 0.5f, 2f);
        }
        if (hitAny && m_weapon != null) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    private void ProjectileAttackTriggered()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        if (m_attackProjectile == null) return;
        Vector3 dir = aimDir;
        if (m_launchAngle != 0f)
        {
            Vector3 axis = Vector3.Cross(Vector3.up, dir);
            dir = Quaternion.AngleAxis(m_launchAngle, axis) * dir;
        }
        Skills.SkillType skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None;
        float accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, m_character.GetSkillFactor(skill));
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 d = dir;
            Vector3 side = Vector3.Cross(d, Vector3.up);
            d = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), side) * d;
            d = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), Vector3.up) * d;
            GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(d));
            HitData hit = MakeHitData();
            hit.m_ranged = true;
            go.GetComponent<IProjectile>()?.Setup(m_character, d * m_projectileVel, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = t.position + t.up * m_attackHeight + t.forward * m_attackRange + t.right * m_attackOffset;
        aimDir = m_character.GetAimDir(spawnPoint);
        if (m_baseAI != null)
        {
            Character target = m_target != null ? m_target : m_baseAI.GetTargetCreature();
            if (target != null) aimDir = (target.GetCenterPoint() - spawnPoint).normalized;
        }
        if (m_useCharacterFacing) aimDir = t.forward;
    }
}
