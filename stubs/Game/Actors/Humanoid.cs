// Stand-in for the game's Humanoid: inventory, equipment slots and attacks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_equipEffects = new EffectList();

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected Attack m_previousAttack;
    protected float m_timeSinceLastAttack = 999f;

    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_shoulderItem;
    private ItemDrop.ItemData m_utilityItem;
    private readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();
    private bool m_defaultsGiven;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected virtual void Start()
    {
        if (!IsPlayer()) GiveDefaultItems();
    }

    public void GiveDefaultItems()
    {
        if (m_defaultsGiven) return;
        m_defaultsGiven = true;
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            if (IsEquipable(item) && (m_rightItem == null || !IsHandItem(item))) EquipItem(item, false);
        }
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack != null && m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
            }
        }
    }

    public Inventory GetInventory() => m_inventory;

    public override bool InAttack() => m_currentAttack != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override float GetAttackSpeedFactorMovement()
    {
        if (!IsPlayer()) return 1f;
        return InAttack() && m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && IsWeapon(m_rightItem)) return m_rightItem;
        if (m_leftItem != null && IsWeapon(m_leftItem) && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    private static bool IsWeapon(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow
            || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Tool;
    }

    private static bool IsHandItem(ItemDrop.ItemData item) => IsWeapon(item) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

    private static bool HaveAttack(Attack a) => a != null && !string.IsNullOrEmpty(a.m_attackAnimation);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || !CanMove() || IsStaggering() || InMinorAction()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (!HaveAttack(source)) return false;
        Attack attack = source.Clone();
        if (!attack.Start(this, m_body, weapon, m_previousAttack, m_timeSinceLastAttack, target)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    public static bool IsEquipable(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return IsHandItem(item) || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
            || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder
            || t == ItemDrop.ItemData.ItemType.Utility;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !IsEquipable(item)) return false;
        if (m_inventory != null && !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: if (m_helmetItem != null) UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: if (m_chestItem != null) UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: if (m_legItem != null) UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: if (m_shoulderItem != null) UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: if (m_utilityItem != null) UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects)
        {
            m_equipEffects.Create(transform.position, Quaternion.identity);
            item.m_shared.m_equipEffect?.Create(transform.position + Vector3.up, transform.rotation, transform);
        }
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else return;
        item.m_equipped = false;
        SetupEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item);

    protected List<ItemDrop.ItemData> EquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (it != null) list.Add(it);
        return list;
    }

    // Hands the slots to the visuals and refreshes the effects the worn items and sets give.
    private void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
            m_visEquipment.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
            m_visEquipment.SetChestItem(m_chestItem != null && m_chestItem.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
            m_visEquipment.SetLegItem(m_legItem != null && m_legItem.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
            m_visEquipment.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
            m_visEquipment.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "");
            m_visEquipment.SetUtilityItem(m_utilityItem != null && m_utilityItem.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
        }
        UpdateEquipmentStatusEffects();
    }

    private void UpdateEquipmentStatusEffects()
    {
        var wanted = new List<StatusEffect>();
        var sets = new Dictionary<string, int>();
        foreach (var item in EquippedItems())
        {
            if (item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
            if (!string.IsNullOrEmpty(item.m_shared.m_setName) && item.m_shared.m_setStatusEffect != null)
            {
                sets.TryGetValue(item.m_shared.m_setName, out int n);
                sets[item.m_shared.m_setName] = ++n;
                if (n == item.m_shared.m_setSize) wanted.Add(item.m_shared.m_setStatusEffect);
            }
        }
        foreach (var se in m_equipmentStatusEffects)
            if (!wanted.Exists(w => w.NameHash() == se.NameHash())) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (var se in wanted)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.AddRange(wanted);
    }

    public override HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = base.GetDamageModifiers();
        foreach (var item in EquippedItems()) mods.Apply(item.m_shared.m_damageModifiers);
        return mods;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (this is Player p) p.ConsumeItem(inventory, item);
            return;
        }
        if (!IsEquipable(item)) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }
}
