/*
 * Stops saved instances of the old crystal cluster prefabs from spawning. A Harmony prefix on
 * ZNetScene.CreateObject(ZDO) matches the ZDO's prefab hash against a fixed name list and returns
 * no object. The owning client then deletes the ZDO, so the cluster is gone from the world save.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace TelneNia.World;

// The old crystal cluster prefabs were replaced by formations: saved copies of them are destroyed as they load instead of being created.
internal static class RemovedPrefabs
{
    private static readonly string[] Names =
    {
        "MagicDawnquartzCluster",
        "MagicBurialAmberCluster", "MagicBurialAmberClusterSmall",
        "MagicMireglassCluster", "MagicMireglassClusterSmall",
        "MagicSkyfrostCluster", "MagicSkyfrostClusterSmall",
        "MagicSunglassCluster", "MagicSunglassClusterSmall",
        "MagicMistheartCluster", "MagicMistheartClusterSmall",
    };
    private static HashSet<int> _hashes;
    private static int _removed;

    /// <summary>
    /// Built on first use from each name's stable hash, the value compared against ZDO.GetPrefab.
    /// </summary>
    private static HashSet<int> Hashes
    {
        get
        {
            if (_hashes != null)
                return _hashes;
            _hashes = new HashSet<int>();
            foreach (string n in Names)
                _hashes.Add(n.GetStableHashCode());
            return _hashes;
        }
    }

    [HarmonyPatch]
    private static class SkipOnCreate
    {
        private static System.Reflection.MethodBase Target()
            => AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });

        /// <summary>
        /// If CreateObject(ZDO) is not found, Prepare returns false and Harmony skips this patch.
        /// </summary>
        private static bool Prepare() => Target() != null;
        private static System.Reflection.MethodBase TargetMethod() => Target();

        private static bool Prefix(ZDO zdo, ref UnityEngine.GameObject __result)
        {
            if (zdo == null || !Hashes.Contains(zdo.GetPrefab()))
                return true;
            __result = null;
            try
            {
                // An unowned ZDO is claimed by this session so it can be deleted; one owned by
                // another client is left for that owner but still not spawned here.
                if (!zdo.HasOwner())
                    zdo.SetOwner(ZDOMan.GetSessionID());
                if (zdo.IsOwner())
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                    // Only the first removal logs at info level; each later one goes to the
                    // verbose log.
                    if (++_removed == 1)
                        Log.Info("Removing old crystal clusters from this world (clusters were replaced by formations); each one is listed with VerboseLog on");
                    Log.Verbose(string.Format("Removed an old crystal cluster at {0:F0}", zdo.GetPosition()));
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("Old cluster cleanup: " + e.Message);
            }
            // Skips the original even when the delete threw, so no object is created.
            return false;
        }
    }
}
