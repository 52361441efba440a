using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelneNia.Items;

// A save remembers an item by the prefab name it had, so renaming one turns every copy already
// issued into "not found". Old names stay mapped: the lookup resolves them, and a stack that grew
// past its new limit is carried across the gap so no count is lost.
internal static class LegacyNames
{
    private static readonly Dictionary<string, string> Map = new Dictionary<string, string>();
    // The engine stores a *hash* of the prefab name, not the name, so the hashes are mapped too.
    private static readonly Dictionary<int, int> HashMap = new Dictionary<int, int>();

    public static void Add(string oldPrefab, string newPrefab)
    {
        // Adding the same old name again replaces its earlier target, in both maps.
        Map[oldPrefab] = newPrefab;
        // GetStableHashCode is the hash the engine stores, so the keys match saved data.
        HashMap[StringExtensionMethods.GetStableHashCode(oldPrefab)] =
            StringExtensionMethods.GetStableHashCode(newPrefab);
    }

    // ---- By name: equipping, hotbar, recipe lookups ----

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), new System.Type[] { typeof(string) })]
    private static class GetItemPrefabPatch
    {
        private static void Prefix(ref string __0)
        {
            // The argument is rewritten before the lookup runs. Unmapped names pass through
            // unchanged.
            if (__0 != null && Map.Count > 0 && Map.TryGetValue(__0, out var now)) __0 = now;
        }
    }

    // ---- By hash: loading an inventory, which is how saves actually store items ----

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), new System.Type[] { typeof(int) })]
    private static class GetItemPrefabHashPatch
    {
        private static void Prefix(ref int __0)
        {
            if (HashMap.Count > 0 && HashMap.TryGetValue(__0, out var now)) __0 = now;
        }
    }

    // World pieces and projectiles reference their prefab by hash too.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), new System.Type[] { typeof(int) })]
    private static class ScenePrefabHashPatch
    {
        private static void Prefix(ref int __0)
        {
            if (HashMap.Count > 0 && HashMap.TryGetValue(__0, out var now)) __0 = now;
        }
    }

    // Up to the new limit is added normally; the rest is held against the inventory instance the
    // add happened on, because this prefix has no handle on which inventory named the old id.
    private static readonly Dictionary<Inventory, List<KeyValuePair<GameObject, int>>> Overflow
        = new Dictionary<Inventory, List<KeyValuePair<GameObject, int>>>();

    // Only old hashes are touched; every other add passes through untouched.
    [HarmonyPatch]
    private static class AddItemHashPatch
    {
        private static System.Reflection.MethodBase Target() => AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
            new System.Type[] { typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool),
                typeof(int), typeof(int), typeof(long), typeof(string), typeof(Dictionary<string, string>),
                typeof(int), typeof(bool), typeof(bool), typeof(bool) });

        private static bool Prepare()
        {
            if (Target() != null) return true;
            Log.Warn("Inventory.AddItem(hash, ...) not found: renamed items with big stacks are capped at the new max stack");
            return false;
        }

        private static System.Reflection.MethodBase TargetMethod() => Target();

        /// <summary>
        /// __0 is the prefab hash and __1 the stack size. For example, an old stack of 80 with a
        /// new limit of 50 adds 50 and holds 30 back.
        /// </summary>
        private static void Prefix(Inventory __instance, int __0, ref int __1)
        {
            if (HashMap.Count == 0 || !HashMap.TryGetValue(__0, out var now)) return;
            // Before ObjectDB exists there is no new limit to read, so the stack passes through
            // unchanged.
            if (ObjectDB.instance == null) return;

            var prefab = ObjectDB.instance.GetItemPrefab(now);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            var max = drop.m_itemData.m_shared.m_maxStackSize;
            // A limit below 1 leaves nothing to split by, and stacks already within the limit need
            // no split.
            if (max < 1 || __1 <= max) return;

            if (!Overflow.TryGetValue(__instance, out var list))
                Overflow[__instance] = list = new List<KeyValuePair<GameObject, int>>();
            list.Add(new KeyValuePair<GameObject, int>(prefab, __1 - max));
            __1 = max;
        }
    }

    // Added after the inventory has finished loading: adding before then is either refused or
    // merged into a slot the save has yet to define. Every Load overload is patched.
    [HarmonyPatch]
    private static class LoadPatch
    {
        /// <summary>
        /// Yields every instance method named Load, public or not, so each overload gets the
        /// postfix.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Inventory).GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (m.Name == nameof(Inventory.Load)) yield return m;
            }
        }

        private static void Postfix(Inventory __instance)
        {
            if (Overflow.Count == 0 || !Overflow.TryGetValue(__instance, out var list)) return;
            // Removed before re-adding, so the held stacks are added at most once per inventory.
            Overflow.Remove(__instance);

            foreach (var kv in list)
            {
                var remaining = kv.Value;
                // The floor of 1 keeps take above zero; with a limit of 0 the loop would never
                // shrink remaining.
                var max = Mathf.Max(1, kv.Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                while (remaining > 0)
                {
                    // For example, 130 held with a limit of 50 is added as 50, 50 and 30.
                    var take = Mathf.Min(remaining, max);
                    if (!__instance.AddItem(kv.Key, take)) break; // no room left anywhere
                    remaining -= take;
                }
                // A leftover is logged and not retried later.
                if (remaining > 0)
                    Log.Warn($"{remaining} {kv.Key.name} from a renamed item did not fit in the inventory and were lost");
            }
        }
    }
}
