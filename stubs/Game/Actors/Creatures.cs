// Stand-in helper for the game's creature prefabs: builds inactive creature templates for the content table.
using UnityEngine;

public static class Creatures
{
    /// <summary>An inactive creature template: net view, body, collider on "character", Humanoid, an AI, drops and an animator.
    /// Undead take double spirit and no poison damage; animals (AnimalsVeg) get AnimalAI, the rest MonsterAI.</summary>
    public static GameObject Make(string name, float health, Character.Faction faction, bool boss = false, bool undead = false, float height = 1.8f)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>().mass = boss ? 500f : 50f * height / 1.8f;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.height = height;
        col.radius = Mathf.Max(0.3f, height * 0.25f);
        col.center = new Vector3(0f, height * 0.5f, 0f);
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        Humanoid c = go.AddComponent<Humanoid>();
        c.m_name = "$enemy_" + name.ToLowerInvariant();
        c.m_health = health;
        c.m_faction = faction;
        c.m_boss = boss;
        if (undead)
        {
            c.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            c.m_damageModifiers.m_spirit = HitData.DamageModifier.VeryWeak;
        }
        if (faction == Character.Faction.AnimalsVeg) go.AddComponent<AnimalAI>();
        else go.AddComponent<MonsterAI>();
        go.AddComponent<CharacterDrop>();
        return go;
    }
}
