// Stand-in for the game's items and crafting (ItemDrop, ItemData, Inventory, Recipe, Piece, PieceTable, CraftingStation, ObjectDB).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO z = m_nview.GetZDO();
        if (z.GetInt("stack", 0) > 0) Load(z); else Save();
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Load(ZDO z)
    {
        m_itemData.m_stack = z.GetInt("stack", 1);
        m_itemData.m_quality = z.GetInt("quality", 1);
        m_itemData.m_variant = z.GetInt("variant", 0);
        m_itemData.m_durability = z.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_crafterID = z.GetLong("crafterID", 0L);
        m_itemData.m_crafterName = z.GetString("crafterName", "");
        m_itemData.m_customData = new Dictionary<string, string>();
        int n = z.GetInt("dataCount", 0);
        for (int i = 0; i < n; i++) m_itemData.m_customData[z.GetString("data_" + i)] = z.GetString("data__" + i);
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO z = m_nview.GetZDO();
        z.Set("stack", m_itemData.m_stack); z.Set("quality", m_itemData.m_quality); z.Set("variant", m_itemData.m_variant);
        z.Set("durability", m_itemData.m_durability); z.Set("crafterID", m_itemData.m_crafterID); z.Set("crafterName", m_itemData.m_crafterName ?? "");
        z.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in m_itemData.m_customData) { z.Set("data_" + i, kv.Key); z.Set("data__" + i, kv.Value); i++; }
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public long m_crafterID;
        [NonSerialized] public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        /// <summary>
        /// The worldLevel argument is ignored in this stub, so armor depends only on the base value
        /// and quality; the game's version also adds a bonus that scales with world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored here as well: damage is the base damage plus the per-level damage
        /// for each quality above 1, whereas the game also adds damage that scales with world
        /// level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages.Clone();
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            var L = Localization.instance;
            string T(string s) => L != null ? L.Localize(s) : s;
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(256);
            SharedData s = item.m_shared;
            sb.Append(T(s.m_description));
            sb.Append("\n");
            if (s.m_dlc.Length > 0) sb.Append("\n<color=#00FFFF>$item_dlc</color>");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1) sb.AppendFormat(ci, "\n$item_stack: <color=orange>{0}/{1}</color>", stack, s.m_maxStackSize);
            sb.AppendFormat(ci, "\n$item_weight: <color=orange>{0:0.0}</color>", s.m_weight * Math.Max(1, stack));
            if (s.m_maxQuality > 1 && !crafting) sb.AppendFormat(ci, "\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float cur = crafting ? max : item.m_durability;
                sb.AppendFormat(ci, "\n$item_durability: <color=orange>{0:0}%</color> <color=yellow>({1:0}/{2:0})</color>", max > 0 ? cur / max * 100f : 0f, cur, max);
            }
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                sb.AppendFormat(ci, "\n$item_food_health: <color=#ff8080ff>{0:0}</color>", s.m_food);
                sb.AppendFormat(ci, "\n$item_food_stamina: <color=#ffff80ff>{0:0}</color>", s.m_foodStamina);
                if (s.m_foodEitr > 0f) sb.AppendFormat(ci, "\n$item_food_eitr: <color=#9090ffff>{0:0}</color>", s.m_foodEitr);
                sb.AppendFormat(ci, "\n$item_food_duration: <color=orange>{0:0}s</color>", s.m_foodBurnTime);
                sb.AppendFormat(ci, "\n$item_food_regen: <color=orange>{0:0} hp/tick</color>", s.m_foodRegen);
            }
            if (item.IsWeapon() || s.m_itemType == ItemType.Tool)
            {
                HitData.DamageTypes d = item.GetDamage(qualityLevel, worldLevel);
                foreach (var (label, v) in new[] { ("$inventory_damage", d.m_damage), ("$inventory_blunt", d.m_blunt), ("$inventory_slash", d.m_slash),
                    ("$inventory_pierce", d.m_pierce), ("$inventory_chop", d.m_chop), ("$inventory_pickaxe", d.m_pickaxe), ("$inventory_fire", d.m_fire),
                    ("$inventory_frost", d.m_frost), ("$inventory_lightning", d.m_lightning), ("$inventory_poison", d.m_poison), ("$inventory_spirit", d.m_spirit) })
                    if (v > 0f) sb.AppendFormat(ci, "\n{0}: <color=orange>{1:0.#}</color>", label, v);
                if (s.m_attack != null && s.m_attack.m_attackStamina > 0f) sb.AppendFormat(ci, "\n$item_staminause: <color=orange>{0:0}</color>", s.m_attack.m_attackStamina);
                if (s.m_attack != null && s.m_attack.m_attackEitr > 0f) sb.AppendFormat(ci, "\n$item_eitruse: <color=orange>{0:0}</color>", s.m_attack.m_attackEitr);
                sb.AppendFormat(ci, "\n$item_knockback: <color=orange>{0:0}</color>", s.m_attackForce);
                sb.AppendFormat(ci, "\n$item_backstab: <color=orange>{0:0}x</color>", s.m_backstabBonus);
            }
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (s.m_itemType == ItemType.Helmet || s.m_itemType == ItemType.Chest || s.m_itemType == ItemType.Legs || s.m_itemType == ItemType.Shoulder)
                sb.AppendFormat(ci, "\n$item_armor: <color=orange>{0:0}</color>", armor);
            if (s.m_movementModifier != 0f) sb.AppendFormat(ci, "\n$item_movement_modifier: <color=orange>{0:+0;-0}%</color>", s.m_movementModifier * 100f);
            if (s.m_eitrRegenModifier != 0f) sb.AppendFormat(ci, "\n$item_eitrregen_modifier: <color=orange>{0:+0;-0}%</color>", s.m_eitrRegenModifier * 100f);
            if (s.m_equipStatusEffect != null) sb.Append("\n\n$item_seteffect: <color=orange>" + s.m_equipStatusEffect.m_name + "</color>");
            if (s.m_setStatusEffect != null && s.m_setSize > 0)
                sb.AppendFormat(ci, "\n\n$item_parts:<color=orange>{0}</color>\n$item_seteffect: <color=orange>{1}</color>", s.m_setSize, s.m_setStatusEffect.m_name);
            if (s.m_consumeStatusEffect != null) sb.Append("\n$item_consumeeffect: <color=orange>" + s.m_consumeStatusEffect.m_name + "</color>");
            if (item.m_crafterID != 0L && !string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\n$item_crafter: <color=orange>" + item.m_crafterName + "</color>");
            return sb.ToString();
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24,
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow,
            Knives, Staves, Greatsword, MagicItem, DualAxes, Scythe,
        }

        public enum HelmetHairType { Default, Hidden, HiddenHat, HiddenHood, HiddenNeck, HiddenScarf }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_isDrink;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public int m_toolTier;
            public float m_aiAttackInterval = 2f;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public StatusEffect m_consumeStatusEffect;
        }
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width = 8;
    private int m_height = 4;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public void Changed() => m_onChanged?.Invoke();

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    /// <summary>
    /// This stub ignores topFirst and always scans rows from the top down, left to right; the
    /// game's inventory searches from the bottom row upward when topFirst is false.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FindFreeStack(string name, int quality, int worldLevel)
    {
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
        {
            int left = item.m_stack;
            while (left > 0)
            {
                var stack = FindFreeStack(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stack == null) break;
                int n = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += n; left -= n;
            }
            if (left == 0) { Changed(); return true; }
            item.m_stack = left;
        }
        Vector2i slot = FindEmptySlot(true);
        if (slot.x < 0) { Changed(); return false; }
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        var at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            var c = item.Clone(); c.m_stack = amount; c.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(c);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) { Debug.LogWarning("Failed to find item prefab " + name); return null; }
        var drop = prefab.GetComponent<ItemDrop>();
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality; item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(int hash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool silent = false, bool allowStacking = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) { Debug.LogWarning("Failed to find item prefab for hash " + hash); return null; }
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_durability = durability; item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
        item.m_customData = customData != null ? new Dictionary<string, string>(customData) : new Dictionary<string, string>();
        if (!allowStacking && pos.x >= 0 && pos.x < m_width && pos.y >= 0 && pos.y < m_height && GetItemAt(pos.x, pos.y) == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            if (!silent) Changed();
            return item;
        }
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int n = Math.Min(amount, i.m_stack);
            i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory) if ((name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped); pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel); pkg.Write(i.m_pickedUp);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        // The format version is read and discarded, so this stub always expects the one field
        // layout that Save writes; the game's loader uses the version to decide which fields are
        // present.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int k = 0; k < count; k++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(); int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            if (name.Length > 0)
                AddItem(name.GetStableHashCode(), stack, durability, pos, equipped, quality, variant, crafterID, crafterName, data, worldLevel, pickedUp, true);
        }
        Changed();
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_noInWater;
    public bool m_allowedInDungeons;
    public bool m_canBeRemoved = true;
    public Heightmap.Biome m_onlyInBiome;
    public EffectList m_placeEffect = new EffectList();
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_allStations.Add(this); }
    private void OnDestroy() => m_allStations.Remove(this);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return GetItemPrefab(name.GetStableHashCode());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var go) && go != null) return go;
        foreach (var p in m_items)
            if (p != null && p.name.GetStableHashCode() == hash) { m_itemByHash[hash] = p; return p; }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}
