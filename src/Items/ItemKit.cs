/*
 * Clones a named base item into a new prefab through Jotunn's CustomItem and registers items and
 * status effects with ItemManager. Names and descriptions become localization keys built from the
 * lowercased id. Clone returns null when the base item is missing, and Add skips null, so passing
 * a failed Clone to Add registers nothing. Added counts only the items that reached ItemManager.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TelneNia.Items;

// The low-level item work: cloning vanilla items into ours, and building the status effects the
// spells apply.
internal static class ItemKit
{
    /// <summary>
    /// Incremented once per non-null item handed to Add.
    /// </summary>
    public static int Added;

    /// <summary>
    /// Recover is always true, so deconstructing returns these materials.
    /// </summary>
    public static RequirementConfig R(string item, int amount, int perLevel = 0)
        => new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = perLevel, Recover = true };

    // Clone also clones the prefab; recipe == null leaves the item without a recipe.
    public static CustomItem Clone(string prefab, string baseName, string station, int stationLevel,
        RequirementConfig[] recipe, System.Action<ItemDrop.ItemData.SharedData> shared = null)
    {
        // For example, prefab "MagicWand" gives the keys "$item_magicwand" and
        // "$item_magicwand_desc".
        var key = prefab.ToLowerInvariant();
        var config = new ItemConfig { Name = "$item_" + key, Description = "$item_" + key + "_desc" };
        if (recipe != null)
        {
            config.CraftingStation = station;
            config.MinStationLevel = stationLevel;
            config.Requirements = recipe;
        }
        else
        {
            // A disabled recipe keeps the item registered but not craftable.
            config.Enabled = false;
        }

        var item = new CustomItem(prefab, baseName, config);
        if (item.ItemPrefab == null) { Log.Error($"base item '{baseName}' for {prefab} not found"); return null; }

        // The keys are set on the clone's shared data before the callback runs, so the callback
        // can still override them.
        var d = item.ItemDrop.m_itemData.m_shared;
        d.m_name = "$item_" + key;
        d.m_description = "$item_" + key + "_desc";
        shared?.Invoke(d);
        return item;
    }

    public static void Add(CustomItem item)
    {
        if (item == null) return;
        ItemManager.Instance.AddItem(item);
        Added++;
    }

    // Status effects: name + tooltip from localization keys, registered like any item.
    public static T MakeEffect<T>(string id, System.Action<T> setup = null) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        // The object name keeps the id's case; only the two localization keys are lowercased.
        se.name = "SE_" + id;
        se.m_name = "$se_" + id.ToLowerInvariant();
        se.m_tooltip = "$se_" + id.ToLowerInvariant() + "_tooltip";
        setup?.Invoke(se);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        return se;
    }

    // Readable damage-mod rows.
    public static HitData.DamageModPair Mod(HitData.DamageType t, HitData.DamageModifier m)
        => new HitData.DamageModPair { m_type = t, m_modifier = m };

    public static List<HitData.DamageModPair> NoMods() => new List<HitData.DamageModPair>();
}
