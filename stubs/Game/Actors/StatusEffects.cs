// Stand-in for the game's status effects (StatusEffect, SE_Stats) and their manager SEMan.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    protected GameObject[] m_startEffectInstances;

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public int NameHash() => name.GetStableHashCode();

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage);
        TriggerStartEffects();
    }

    protected void TriggerStartEffects()
    {
        RemoveStartEffects();
        m_startEffectInstances = m_startEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform, m_character.GetRadius() * 2f);
    }

    private void RemoveStartEffects()
    {
        if (m_startEffectInstances == null) return;
        foreach (GameObject go in m_startEffectInstances)
        {
            if (go == null) continue;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            else Destroy(go);
        }
        m_startEffectInstances = null;
    }

    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        RemoveStartEffects();
        if (m_character == null) return;
        m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
        if (!string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
    }

    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthPerTick;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public float m_speedModifier;
    public float m_fallDamageModifier;

    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_character == null) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer = 0f;
        if (m_character.GetHealthPercentage() < m_healthPerTickMinHealthPercentage) return;
        if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick);
        else if (m_healthPerTick < 0f)
        {
            HitData hit = new HitData { m_point = m_character.GetTopPoint(), m_dodgeable = false, m_blockable = false, m_hitType = HitData.HitType.Self };
            hit.m_damage.m_damage = -m_healthPerTick;
            m_character.Damage(hit);
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;

    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        if (m_fallDamageModifier == 0f) return;
        damage = Mathf.Max(0f, damage + baseDamage * m_fallDamageModifier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        if (m_eitrRegenMultiplier == 1f) return;
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_damageModifier != 1f && (skill == m_modifyAttackSkill || m_modifyAttackSkill == Skills.SkillType.All)) hitData.m_damage.Modify(m_damageModifier);
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (skill == m_skillLevel || m_skillLevel == Skills.SkillType.All)) level += m_skillLevelModifier;
        if (m_skillLevel2 != Skills.SkillType.None && (skill == m_skillLevel2 || m_skillLevel2 == Skills.SkillType.All)) level += m_skillLevelModifier2;
    }

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill != Skills.SkillType.None && (skill == m_raiseSkill || m_raiseSkill == Skills.SkillType.All)) value += value * m_raiseSkillModifier;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    /// <summary>
    /// Stored but never read in this stub, so status changes stay in the local list; the game's
    /// manager uses its view to pass additions to the owning client and share active effects over
    /// the network.
    /// </summary>
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (nameHash == 0 || ObjectDB.instance == null) return null;
        StatusEffect se = ObjectDB.instance.GetStatusEffect(nameHash);
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null || m_character == null) return null;
        StatusEffect present = GetStatusEffect(statusEffect.NameHash());
        if (present != null)
        {
            if (!resetTime) return null;
            present.ResetTime();
            present.SetLevel(itemLevel, skillLevel);
            return present;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se, quiet);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());

    public bool HaveStatusEffectCategory(string cat)
    {
        if (string.IsNullOrEmpty(cat)) return false;
        foreach (StatusEffect se in m_statusEffects) if (se.m_category == cat) return true;
        return false;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!m_statusEffects.Contains(se)) continue;
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && m_statusEffects.Remove(se)) se.Stop();
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
    public void ModifyEitrRegen(ref float eitrRegen) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref eitrRegen); }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen); }
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref modifiers); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { foreach (var se in m_statusEffects) se.ModifyRaiseSkill(skill, ref value); }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker); }
}
