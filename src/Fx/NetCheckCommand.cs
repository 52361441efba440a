/*
 * Counts the mod's networked objects three ways and prints one combined report to the console and
 * the log. It builds a table of prefabs whose names start with "Magic" and that carry a ZNetView,
 * using the prefab hash as the key. It counts world records with those hashes and loaded instances
 * by prefab name, then lists each prefab that has either count above zero. Both game tables are
 * private and are read by reflection. A missing field is reported instead of throwing, and outside
 * a world the table stays empty, so no world records are counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using TelneNia;
using TelneNia.Biomes.Mountain;
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Network leak check: counts the mod's live ZDO records per prefab and the local loaded instances, so networked effects can be verified to be cleaned up rather than leaking.</summary>
    internal class NetCheckCommand : ConsoleCommand
    {
        public override string Name { get { return "magic_netcheck"; } }
        public override string Help { get { return "Eitrbound: count the mod's live network records and local effects (leak check)"; } }

        public static void Register()
        {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new NetCheckCommand());
        }

        public override void Run(string[] args)
        {
            StringBuilder report = new StringBuilder("magic_netcheck\n");

            Dictionary<int, string> mine = new Dictionary<int, string>();
            if (ZNetScene.instance != null)
            {
                // AccessTools.Field returns null when the field does not exist, and the ?. and the
                // cast then leave namedPrefabs null, so the prefab table stays empty.
                System.Collections.IDictionary namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(ZNetScene.instance) as System.Collections.IDictionary;
                if (namedPrefabs != null)
                {
                    foreach (System.Collections.DictionaryEntry entry in namedPrefabs)
                    {
                        GameObject prefab = entry.Value as GameObject;
                        if (prefab != null && prefab.name.StartsWith("Magic") && prefab.GetComponent<ZNetView>() != null)
                        {
                            mine[(int)entry.Key] = prefab.name;
                        }
                    }
                }
            }
            else
            {
                report.Append("  not in a world\n");
            }

            Dictionary<int, int> worldCounts = new Dictionary<int, int>();
            System.Collections.IDictionary objects = ZDOMan.instance != null ? AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as System.Collections.IDictionary : null;
            if (objects != null)
            {
                foreach (object value in objects.Values)
                {
                    ZDO zdo = value as ZDO;
                    // Only records whose prefab hash is in the table are counted. The hash is read
                    // three times here, once for the test and twice for the update.
                    if (zdo != null && mine.ContainsKey(zdo.GetPrefab()))
                    {
                        int count;
                        worldCounts[zdo.GetPrefab()] = worldCounts.TryGetValue(zdo.GetPrefab(), out count) ? count + 1 : 1;
                    }
                }
            }
            else
            {
                report.Append("  (world records not readable in this game version)\n");
            }

            Dictionary<string, int> local = new Dictionary<string, int>();
            // This finds only active loaded objects and groups them by prefab name. Names that
            // start with "Magic" but are not in the prefab table are counted here but never
            // printed.
            foreach (ZNetView nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                string name = Utils.GetPrefabName(nv.gameObject);
                if (name.StartsWith("Magic"))
                {
                    int count;
                    local[name] = local.TryGetValue(name, out count) ? count + 1 : 1;
                }
            }

            int typesSeen = 0;
            // Prefabs are sorted by name. A prefab with 0 world records and 0 loaded is left out,
            // and if none remain a single "nothing alive" line takes their place.
            foreach (KeyValuePair<int, string> entry in mine.OrderBy(k => k.Value))
            {
                int world;
                worldCounts.TryGetValue(entry.Key, out world);
                int loaded;
                local.TryGetValue(entry.Value, out loaded);
                if (world == 0 && loaded == 0)
                {
                    continue;
                }
                report.Append(string.Format("  {0}: {1} world record(s), {2} loaded\n", entry.Value, world, loaded));
                typesSeen++;
            }
            if (typesSeen == 0)
            {
                report.Append("  no networked spell objects alive\n");
            }

            int spiritWolves = UnityEngine.Object.FindObjectsByType<SpiritWolfLook>(FindObjectsSortMode.None).Length;
            // FindObjectsOfTypeAll also finds materials that no live object uses, so this counts
            // every loaded material whose name ends in "_spirit".
            int ghostMats = Resources.FindObjectsOfTypeAll<Material>().Count(x => x != null && x.name.EndsWith("_spirit"));
            // A loose root is an active top-level transform whose name starts with "fx_", meaning
            // it has no parent.
            int looseRoots = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name.StartsWith("fx_") && t.parent == null);
            report.Append(string.Format("  spirit wolves: {0}, ghost materials: {1}, loose effect roots: {2}\n", spiritWolves, ghostMats, looseRoots));

            string text = report.ToString();
            Console.instance?.Print(text);
            Log.Info(text);
        }
    }
}
