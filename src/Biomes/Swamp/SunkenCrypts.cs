using System.Reflection;
using HarmonyLib;
using TelneNia.Fx;
using UnityEngine;

namespace TelneNia.Biomes.Swamp
{
    // Mudpiles leave Mireglass when smashed.
    //
    // The mudpile family is matched by the `mudpile` prefab name prefix
    // (`mudpile`, `mudpile2`, `mudpile_old`, `mudpile_beacon`), and the
    // destruction is hooked per component type.
    //
    // The drop fires on the owner that performs the destruction.
    //
    //   MineRock5.RPC_Damage: drop only if this call is the one that
    //   FINISHED the formation (AllDestroyed() was false before and is
    //   true after). Mid-formation hits drop nothing.
    //
    //   Destructible.Destroy: covers mudpiles built as a Destructible.
    internal static class SunkenCrypts
    {
        /// <summary>ZDO bool marking a mudpile whose Mireglass was
        /// already dropped, so a finished formation drops only once.
        /// </summary>
        public const string Flag = "elridor_mireglass";

        /// <summary>The Heightmap.Biome the position resolves to, or
        /// None when the lookup is not possible.
        /// </summary>
        internal static Heightmap.Biome BiomeOf(DungeonGenerator g)
        {
            if (g == null || WorldGenerator.instance == null)
            {
                return Heightmap.Biome.None;
            }

            return WorldGenerator.instance.GetBiome(g.transform.position);
        }

        // The mudpile family, matched by its `mudpile` name prefix.
        private static bool IsMudPile(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            // Lower-casing makes the prefix match case-insensitive.
            string name = Utils.GetPrefabName(go).ToLowerInvariant();
            return name.StartsWith("mudpile");
        }

        /// <summary>Reports, for each known mudpile prefab, which
        /// destruction component it carries.
        /// </summary>
        internal static void ReportMudPiles()
        {
            string[] names = new[]
            {
                "mudpile", "mudpile2", "mudpile_old", "mudpile_beacon",
            };

            foreach (string name in names)
            {
                GameObject prefab = SpellFx.Vanilla(name);
                if (prefab == null)
                {
                    continue;
                }

                // Destructible is tested first, so a prefab carrying several components reports
                // Destructible.
                string kind = prefab.GetComponent<Destructible>() != null
                    ? "Destructible"
                    : prefab.GetComponent<MineRock5>() != null
                        ? "MineRock5"
                        : prefab.GetComponent<MineRock>() != null
                            ? "MineRock"
                            : "other";
                Log.Verbose("Mireglass: muddy pile prefab " + name + " ("
                    + kind + ")");
            }
        }

        private static void Drop(Vector3 at)
        {
            // Random.value ranges over [0,1], so a chance of 0 never drops; any other chance drops
            // when the roll falls below it.
            if (Swamp.MireglassPrefab == null ||
                UnityEngine.Random.value >= SwampConfig.MudPileChance.Value)
            {
                return;
            }

            // Unity's integer Random.Range excludes its max, hence the +1. Max keeps the upper
            // bound from dropping below min: min 1, max 3 gives 1 to 3; min 2, max 0 always gives
            // 2.
            int count = UnityEngine.Random.Range(
                SwampConfig.MudPileMin.Value,
                Mathf.Max(SwampConfig.MudPileMin.Value,
                    SwampConfig.MudPileMax.Value) + 1);

            for (int i = 0; i < count; i++)
            {
                // Each gem spawns 0.4 above the pile with up to 0.3 of random jitter and a random
                // yaw, so several gems do not overlap.
                UnityEngine.Object.Instantiate<GameObject>(
                    Swamp.MireglassPrefab,
                    at + Vector3.up * 0.4f
                        + UnityEngine.Random.insideUnitSphere * 0.3f,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f),
                        0f));
            }
        }

        [HarmonyPatch]
        private static class DestructiblePile
        {
            private static MethodBase Target()
            {
                return Swamp.SafeMethod(typeof(Destructible), "Destroy");
            }

            private static bool Prepare()
            {
                // Returning false skips this patch when the method cannot be found.
                return Target() != null;
            }

            private static MethodBase TargetMethod()
            {
                return Target();
            }

            // Destructible.Destroy is the terminal path for mudpiles
            // built as a Destructible.
            private static void Prefix(Destructible __instance,
                out bool __state)
            {
                // Ownership and validity are read before Destroy runs, because the postfix only
                // trusts this state.
                ZNetView nview = __instance.GetComponent<ZNetView>();
                __state = IsMudPile(__instance.gameObject)
                    && nview != null && nview.IsValid()
                    && nview.IsOwner() && nview.GetZDO() != null;
            }

            private static void Postfix(Destructible __instance,
                bool __state)
            {
                if (!__state)
                {
                    return;
                }

                Drop(__instance.transform.position);
            }
        }

        [HarmonyPatch]
        private static class MineRockPile
        {
            private static MethodBase Target()
            {
                return Swamp.SafeMethod(
                    typeof(MineRock5), "RPC_Damage");
            }

            private static bool Prepare()
            {
                // The patch is skipped unless both the hook and the reflected check resolve.
                return Target() != null && AllDestroyed != null;
            }

            private static MethodBase TargetMethod()
            {
                return Target();
            }

            // AllDestroyed is private, so it is reached by reflection.
            private static readonly MethodInfo AllDestroyed =
                Swamp.SafeMethod(typeof(MineRock5), "AllDestroyed");

            // Records whether this owned, not yet rewarded mudpile was
            // still standing before the hit.
            private static void Prefix(MineRock5 __instance,
                out bool __state)
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // The state is true only for an owned, unflagged pile that was still standing, so
                // hits on an already finished formation never drop.
                __state = IsMudPile(__instance.gameObject)
                    && nview != null && nview.IsValid()
                    && nview.IsOwner()
                    && !nview.GetZDO().GetBool(Flag, false)
                    && !((bool?)AllDestroyed.Invoke(__instance, null))
                        .GetValueOrDefault(false);
            }

            private static void Postfix(MineRock5 __instance,
                bool __state)
            {
                if (!__state)
                {
                    return;
                }

                ZNetView nview = __instance.GetComponent<ZNetView>();
                bool invalid = nview == null || !nview.IsValid();
                // An invalid view after the hit counts as finished, since the hit that removed the
                // formation was the last one.
                bool done = invalid || ((bool?)AllDestroyed.Invoke(
                    __instance, null)).GetValueOrDefault(false);

                if (!done)
                {
                    return;
                }

                // The flag is written only while the ZDO is still reachable. The drop still
                // happens either way.
                if (!invalid)
                {
                    nview.GetZDO().Set(Flag, true);
                }

                Drop(__instance.transform.position);
            }
        }
    }
}
