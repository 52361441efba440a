/*
 * Rocks broken by a hit may throw shards, through two Harmony patches: destroying a Destructible
 * (obsidian only) and damaging a MineRock5 (silver vein or obsidian). Each Prefix decides, before
 * the vanilla method runs, whether this instance qualifies, and hands that to its Postfix through
 * __state. The Postfix then calls DropFor, which picks the silver or obsidian config and rolls
 * Drop. Only the owner of the rock's ZNetView passes the Prefix, so a single client spawns the
 * shards.
 */
using HarmonyLib;
using TelneNia.Fx;
using System.Reflection;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>Silver and obsidian: a hit that breaks one may throw shards out of it.</summary>
    internal static class Skyfrost
    {
        /// <summary>
        /// ZDO bool key set on a vein once it has dropped, so later hits on it are skipped.
        /// </summary>
        public const string Flag = "elridor_skyfrost";

        private static string NameOf(GameObject go)
        {
            if (go == null)
            {
                return "";
            }
            return Utils.GetPrefabName(go).ToLowerInvariant();
        }

        private static bool IsSilver(GameObject go)
        {
            return NameOf(go).StartsWith("silvervein");
        }

        private static bool IsObsidian(GameObject go)
        {
            string name = NameOf(go);
            // Names that contain obsidian but start with piece_ or magic are not counted as rock.
            return name.Contains("obsidian") && !name.StartsWith("piece_") && !name.StartsWith("magic");
        }

        // Which component each vanilla rock prefab breaks through, for the log.
        internal static void Report()
        {
            foreach (string name in new string[] { "silvervein", "silvervein_frac", "MineRock_Obsidian", "obsidian_rock" })
            {
                GameObject prefab = SpellFx.Vanilla(name);
                if (prefab == null)
                {
                    continue;
                }
                // Tried in order, so the first component found names the kind.
                string kind = prefab.GetComponent<Destructible>() != null ? "Destructible"
                    : prefab.GetComponent<MineRock5>() != null ? "MineRock5"
                    : prefab.GetComponent<MineRock>() != null ? "MineRock"
                    : "other";
                Log.Verbose("Skyfrost: rock prefab " + name + " (" + kind + ")");
            }
        }

        private static void Drop(Vector3 at, float chance, int min, int max)
        {
            // The roll must fall below chance: with 0.25, a Random.value of 0.3 drops nothing.
            if (Mountain.ShardPrefab == null || Random.value >= chance)
            {
                return;
            }
            // Range's int maximum is exclusive, so the +1 makes max inclusive; Max keeps min 3,
            // max 1 from giving an empty range, and yields 3.
            int count = Random.Range(min, Mathf.Max(min, max) + 1);
            for (int i = 0; i < count; i++)
            {
                // Each shard starts half a unit up, scattered within 0.3 units, with a random yaw.
                Object.Instantiate(Mountain.ShardPrefab,
                    at + Vector3.up * 0.5f + Random.insideUnitSphere * 0.3f,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }

        // Shards out of the rock the hit broke.
		private static void DropFor(GameObject go, Vector3 at)
		{
			// Silver is checked first and returns, so a name matching both drops as silver.
			if (IsSilver(go))
			{
				Drop(at, MountainConfig.VeinChance.Value, MountainConfig.VeinMin.Value,
					MountainConfig.VeinMax.Value);
				return;
            }
            if (IsObsidian(go))
            {
                Drop(at, MountainConfig.ObsidianChance.Value,
                    MountainConfig.ObsidianMin.Value, MountainConfig.ObsidianMax.Value);
            }
		}

		// A rock goes once, so count only the hit that takes it.
		[HarmonyPatch]
		private static class DestructibleRock
		{
			private static MethodBase Target()
			{
				return Swamp.Swamp.SafeMethod(typeof(Destructible), "Destroy");
			}

			private static bool Prepare()
			{
				// When Destroy is not found, Harmony skips this patch instead of failing.
				return Target() != null;
			}

			private static MethodBase TargetMethod()
			{
				return Target();
			}

			private static void Prefix(Destructible __instance, out bool __state)
			{
				ZNetView view = __instance.GetComponent<ZNetView>();
				// Decided before Destroy runs, while the view and its ZDO can still be read.
				__state = IsObsidian(__instance.gameObject) && view != null && view.IsValid()
					&& view.IsOwner() && view.GetZDO() != null;
			}

			private static void Postfix(Destructible __instance, bool __state)
			{
				if (__state)
				{
					Skyfrost.DropFor(__instance.gameObject, __instance.transform.position);
				}
			}
		}

		// A vein breaks piece by piece: drop once, when the last piece goes, and flag the rock so
		// it never drops again.
		[HarmonyPatch]
		private static class MineRockVein
		{
			private static readonly MethodInfo AllDestroyed =
				Swamp.Swamp.SafeMethod(typeof(MineRock5), "AllDestroyed");

			private static MethodBase Target()
			{
				return Swamp.Swamp.SafeMethod(typeof(MineRock5), "RPC_Damage");
			}

			private static bool Prepare()
			{
				return Target() != null && AllDestroyed != null;
			}

			private static MethodBase TargetMethod()
			{
				return Target();
			}

			private static void Prefix(MineRock5 __instance, out bool __state)
			{
				ZNetView view = __instance.GetComponent<ZNetView>();
				GameObject go = __instance.gameObject;
				// A vein already flagged, or with every piece already gone, is skipped, so hits on
				// the remains cannot drop again; a result that is not a bool counts as not done.
				__state = (IsSilver(go) || IsObsidian(go))
					&& view != null && view.IsValid() && view.IsOwner()
					&& !view.GetZDO().GetBool(Flag, false)
					&& !(AllDestroyed.Invoke(__instance, null) is bool done && done);
			}

			private static void Postfix(MineRock5 __instance, bool __state)
			{
				if (!__state)
				{
					return;
				}
				ZNetView view = __instance.GetComponent<ZNetView>();
				// A view that is no longer valid after the hit is taken as the rock being gone,
				// which counts as its last piece breaking.
				bool lost = view == null || !view.IsValid();
				if (!lost && !(AllDestroyed.Invoke(__instance, null) is bool done && done))
				{
					return;
				}
				if (!lost)
				{
					// Written only while the view is valid; a lost rock drops without being
					// flagged.
					view.GetZDO().Set(Flag, true);
				}
				Skyfrost.DropFor(__instance.gameObject, __instance.transform.position);
			}
		}
	}
}
