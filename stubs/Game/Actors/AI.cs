// Stand-in for the game's creature minds (BaseAI, MonsterAI, AnimalAI), taming, static targets and death drops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_passiveAggresive;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    private float m_timeSinceHurt = 99999f;
    private float m_senseTimer;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_timeSinceHurt += dt;
        if (m_character == null || m_character.IsDead()) return;
        m_senseTimer -= dt;
        if (m_senseTimer > 0f) return;
        m_senseTimer = 0.5f;
        UpdateAI(0.5f);
    }

    protected virtual void UpdateAI(float dt) { }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.GetGroup().Length > 0 && a.GetGroup() == b.GetGroup()) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool ta = a.IsTamed(), tb = b.IsTamed();
        if (ta || tb)
        {
            if (ta && tb) return false;
            if (ta && (fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned)) return false;
            if (tb && (fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned)) return false;
            return true;
        }
        if (fa == fb) return false;
        if (IsPlayerSide(fa) && IsPlayerSide(fb)) return false;
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return true;
        return IsPlayerSide(fa) || IsPlayerSide(fb);
    }

    private static bool IsPlayerSide(Character.Faction f) => f == Character.Faction.Players || f == Character.Faction.PlayerSpawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target) => CanSenseTarget(target, m_passiveAggresive);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target, bool passiveAggresive)
    {
        if (target == null || target.IsDead()) return false;
        float dist = Vector3.Distance(target.transform.position, transform.position);
        if (dist < m_hearRange && m_alerted) return true;
        if (dist > m_viewRange) return false;
        Vector3 eye = m_character != null ? m_character.GetEyePoint() : transform.position;
        Vector3 to = target.GetCenterPoint() - eye;
        if (!m_alerted && !passiveAggresive && Vector3.Angle(new Vector3(to.x, 0f, to.z), transform.forward) > m_viewAngle) return false;
        return !Physics.Linecast(eye, target.GetCenterPoint(), LayerMask.GetMask("Default", "static_solid", "terrain", "piece"));
    }

    /// <summary>The nearest enemy this creature can sense, or null.</summary>
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d >= bestDist || d > m_viewRange) continue;
            if (!CanSenseTarget(c)) continue;
            best = c;
            bestDist = d;
        }
        return best;
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    public void SetAlerted(bool alert)
    {
        if (alert == m_alerted) return;
        m_alerted = alert;
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }

    public virtual Character GetTargetCreature() => null;
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private float m_timeSinceAttacking = 99999f;

    protected override void UpdateAI(float dt)
    {
        m_timeSinceAttacking += dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !CanSenseTarget(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature != null) { SetAlerted(true); UpdateAttack(m_targetCreature); }
    }

    /// <summary>Creatures do not walk here: a target within the weapon's reach is faced and struck, once per attack interval.</summary>
    private void UpdateAttack(Character target)
    {
        if (!(m_character is Humanoid h) || !(h.GetCurrentWeapon() is ItemDrop.ItemData weapon)
            || m_timeSinceAttacking < weapon.m_shared.m_aiAttackInterval) return;
        Vector3 to = target.transform.position - transform.position;
        Vector3 flat = new Vector3(to.x, 0f, to.z);
        if (flat.magnitude > weapon.m_shared.m_attack.m_attackRange + target.GetRadius()) return;
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
        if (h.StartAttack(target, false)) m_timeSinceAttacking = 0f;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && attacker != m_character && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    public override Character GetTargetCreature() => m_targetCreature;
}

public class AnimalAI : BaseAI
{
    private Character m_target;

    protected override void UpdateAI(float dt)
    {
        if (m_target != null && (m_target.IsDead() || !CanSenseTarget(m_target))) m_target = null;
        if (m_target == null) m_target = FindEnemy();
        if (m_target != null) SetAlerted(true);
    }

    public override Character GetTargetCreature() => m_target;
}

/// <summary>
/// This class is empty here. The game's StaticTarget holds the colliders and flags that creatures
/// use when choosing structures to attack.
/// </summary>
public class StaticTarget : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    private bool m_dropsEnabled = true;

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        Character c = GetComponent<Character>();
        int level = c != null ? Mathf.Max(1, c.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null) continue;
            float chance = d.m_chance;
            if (d.m_levelMultiplier) chance *= level;
            if (UnityEngine.Random.value > chance) continue;
            int n = d.m_onePerPlayer ? Mathf.Max(1, Player.GetAllPlayers().Count) : UnityEngine.Random.Range(d.m_amountMin, Mathf.Max(d.m_amountMin, d.m_amountMax) + 1);
            if (d.m_levelMultiplier && !d.m_onePerPlayer) n *= level;
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var kv in drops)
        {
            for (int i = 0; i < kv.Value; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * dropArea;
                Vector3 p = centerPos + new Vector3(r.x, 0.5f, r.y);
                GameObject go = Instantiate(kv.Key, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData.m_shared.m_maxStackSize > 1)
                {
                    int stack = Mathf.Min(kv.Value - i, drop.m_itemData.m_shared.m_maxStackSize);
                    drop.m_itemData.m_stack = stack;
                    i += stack - 1;
                }
            }
        }
    }
}
