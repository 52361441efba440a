// Stand-in for the game's hit record (HitData): damage types, resistances and who hit.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128,
        Poison = 256, Spirit = 512, Physical = 31, Elemental = 224
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandOcean }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => (DamageModifiers)MemberwiseClone();

        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (var p in modifiers)
            {
                if ((p.m_type & DamageType.Blunt) != 0) ApplyIfBetter(ref m_blunt, p.m_modifier);
                if ((p.m_type & DamageType.Slash) != 0) ApplyIfBetter(ref m_slash, p.m_modifier);
                if ((p.m_type & DamageType.Pierce) != 0) ApplyIfBetter(ref m_pierce, p.m_modifier);
                if ((p.m_type & DamageType.Chop) != 0) ApplyIfBetter(ref m_chop, p.m_modifier);
                if ((p.m_type & DamageType.Pickaxe) != 0) ApplyIfBetter(ref m_pickaxe, p.m_modifier);
                if ((p.m_type & DamageType.Fire) != 0) ApplyIfBetter(ref m_fire, p.m_modifier);
                if ((p.m_type & DamageType.Frost) != 0) ApplyIfBetter(ref m_frost, p.m_modifier);
                if ((p.m_type & DamageType.Lightning) != 0) ApplyIfBetter(ref m_lightning, p.m_modifier);
                if ((p.m_type & DamageType.Poison) != 0) ApplyIfBetter(ref m_poison, p.m_modifier);
                if ((p.m_type & DamageType.Spirit) != 0) ApplyIfBetter(ref m_spirit, p.m_modifier);
            }
        }

        // A modifier replaces the current one only when it protects more (Ignore always wins).
        private static void ApplyIfBetter(ref DamageModifier cur, DamageModifier mod)
        {
            if (mod == DamageModifier.Ignore || cur == DamageModifier.Ignore) { cur = DamageModifier.Ignore; return; }
            if (Factor(mod) < Factor(cur)) cur = mod;
        }

        public static float Factor(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => 0.5f,
            DamageModifier.VeryResistant => 0.25f,
            DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f,
            DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune => 0f,
            DamageModifier.Ignore => 0f,
            _ => 1f,
        };
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => (DamageTypes)MemberwiseClone();

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Scales each typed damage by its modifier; m_damage (untyped) passes unchanged.</summary>
        public DamageModifier ApplyResistance(DamageModifiers mods, out DamageModifier significant)
        {
            m_blunt *= DamageModifiers.Factor(mods.m_blunt); m_slash *= DamageModifiers.Factor(mods.m_slash);
            m_pierce *= DamageModifiers.Factor(mods.m_pierce); m_chop *= DamageModifiers.Factor(mods.m_chop);
            m_pickaxe *= DamageModifiers.Factor(mods.m_pickaxe); m_fire *= DamageModifiers.Factor(mods.m_fire);
            m_frost *= DamageModifiers.Factor(mods.m_frost); m_lightning *= DamageModifiers.Factor(mods.m_lightning);
            m_poison *= DamageModifiers.Factor(mods.m_poison); m_spirit *= DamageModifiers.Factor(mods.m_spirit);
            significant = DamageModifier.Normal;
            float best = 0f;
            foreach (var (dmg, mod) in new[] { (m_blunt, mods.m_blunt), (m_slash, mods.m_slash), (m_pierce, mods.m_pierce), (m_fire, mods.m_fire),
                (m_frost, mods.m_frost), (m_lightning, mods.m_lightning), (m_poison, mods.m_poison), (m_spirit, mods.m_spirit) })
                if (dmg > best) { best = dmg; significant = mod; }
            return significant;
        }

        public override string ToString() =>
            $"dmg {m_damage:0.##} blunt {m_blunt:0.##} slash {m_slash:0.##} pierce {m_pierce:0.##} fire {m_fire:0.##} frost {m_frost:0.##} lightning {m_lightning:0.##} poison {m_poison:0.##} spirit {m_spirit:0.##}";
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public float m_skillRaiseAmount = 1f;
    public HitType m_hitType;

    public HitData() { }

    public HitData Clone() { var h = (HitData)MemberwiseClone(); h.m_damage = m_damage.Clone(); return h; }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public DamageModifier ApplyResistance(DamageModifiers mods, out DamageModifier significant) => m_damage.ApplyResistance(mods, out significant);

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
        if (attacker != null && m_hitType == HitType.Undefined) m_hitType = attacker.IsPlayer() ? HitType.PlayerHit : HitType.EnemyHit;
    }

    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
