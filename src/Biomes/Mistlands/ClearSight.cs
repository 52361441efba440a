/*
 * Holds the Mistlands "Clear Sight" helpers. Once hooked, it lowers spell costs for the set bonus
 * (only while the player is in mist) and for Mistfed. It can build a force-field demister under
 * any transform and plays a burst when the custard item is eaten. InMist serves the cost hook: on
 * first use it tries to bind Mister.InsideMister by reflection, and otherwise it falls back to a
 * biome test.
 */
using HarmonyLib;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Mistlands;

internal static class ClearSight
{
    /// <summary>
    /// Cost changes spell prices only after this has subscribed it to SpellCost.Modify; nothing
    /// here unsubscribes it.
    /// </summary>
    public static void Hook() => SpellCost.Modify += Cost;

    /// <summary>
    /// Seekers, Gjall and Ticks, but not the Seeker Queen.
    /// </summary>
    internal static bool IsMistCreature(Character c)
    {
        string prefab = Utils.GetPrefabName(c.gameObject);
        // This test comes first because "SeekerQueen" also starts with "Seeker" and would
        // otherwise pass the next line.
        if (prefab.StartsWith("SeekerQueen")) return false;
        return prefab.StartsWith("Seeker") || prefab.StartsWith("Gjall") || prefab.StartsWith("Tick");
    }

    private static void Cost(Player p, ref float k)
    {
        SEMan seMan = p.GetSEMan();
        if (seMan == null) return;
        // The two reductions multiply rather than add: k = 1 with MistCostReduction 0.3 and
        // MistfedCostReduction 0.2 gives 1 × 0.7 × 0.8 = 0.56. Each one is skipped when its status
        // effect is null.
        if (Mistlands.SetBonus != null && seMan.HaveStatusEffect(Mistlands.SetBonus.NameHash()) && InMist(p)) k *= (1f - MistlandsConfig.MistCostReduction.Value);
        if (Mistlands.Mistfed != null && seMan.HaveStatusEffect(Mistlands.Mistfed.NameHash())) k *= (1f - MistlandsConfig.MistfedCostReduction.Value);
    }

    internal static GameObject MakeDemister(Transform parent)
    {
        float radius = MistlandsConfig.ClearRadius.Value;
        // Null comes back when the option is off, the radius is zero or less, or there is no
        // parent, so callers must handle a null demister.
        if (!MistlandsConfig.ClearSightDemister.Value || radius <= 0f || parent == null) return null;
        try
        {
            GameObject demister = new GameObject("MagicClearSight");
            // The object stays inactive while the force field and Demister are added and set, so
            // their Awake/OnEnable run only at SetActive(true) below, once everything is
            // configured.
            demister.SetActive(false);
            demister.transform.SetParent(parent, false);
            demister.transform.localPosition = new Vector3(0f, 1f, 0f);
            ParticleSystemForceField ff = demister.AddComponent<ParticleSystemForceField>();
            ParticleSystemForceField src = null;
            // Copies the field settings of the vanilla demister_ball so the mist is pushed the
            // same way; only endRange is then replaced with the configured radius.
            GameObject vanilla = SpellFx.Vanilla("demister_ball");
            if (vanilla != null) src = vanilla.GetComponentInChildren<ParticleSystemForceField>(true);
            if (src != null)
            {
                ff.shape = src.shape;
                ff.startRange = src.startRange;
                ff.length = src.length;
                ff.directionX = src.directionX;
                ff.directionY = src.directionY;
                ff.directionZ = src.directionZ;
                ff.gravity = src.gravity;
                ff.gravityFocus = src.gravityFocus;
                ff.rotationSpeed = src.rotationSpeed;
                ff.rotationAttraction = src.rotationAttraction;
                ff.drag = src.drag;
                ff.multiplyDragByParticleSize = src.multiplyDragByParticleSize;
                ff.multiplyDragByParticleVelocity = src.multiplyDragByParticleVelocity;
            }
            else
            {
                // Fallback when no vanilla field is found: a sphere with negative gravity, so
                // particles are pushed away from the centre, plus drag.
                ff.shape = ParticleSystemForceFieldShape.Sphere;
                ff.gravity = new ParticleSystem.MinMaxCurve(-1f);
                ff.drag = new ParticleSystem.MinMaxCurve(1f);
            }
            ff.endRange = radius;
            Demister keeper = demister.AddComponent<Demister>();
            keeper.m_disableForcefieldDelay = 0f;
            demister.SetActive(true);
            return demister;
        }
        catch (System.Exception e)
        {
            // Failure behaves like the disabled case and returns null.
            Log.WarnOnce("clearsight", "Clear Sight: could not part the mist: " + e.Message);
            return null;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    private static class CustardEffect
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Reacts only to a consume that succeeded, for the item whose shared name is "$item_"
            // plus Mistlands.Custard in lower case. For example, "MistCustard" matches
            // "$item_mistcustard".
            if (!__result || item == null || item.m_shared.m_name != "$item_" + Mistlands.Custard.ToLowerInvariant()) return;
            SpellFx.Burst("mistcustard_eat", __instance.transform.position, __instance.transform.rotation, 1f, 2.5f, __instance);
        }
    }

    /// <summary>
    /// The reflected delegate is cached, and the flag makes the reflection lookup run at most once.
    /// </summary>
    private static System.Func<Vector3, float, bool> _insideMister;
    private static bool _lookedForMister;
    internal static bool InMist(Player p)
    {
        Vector3 at = p.transform.position;
        if (!_lookedForMister)
        {
            _lookedForMister = true;
            try
            {
                // Accepts only a static InsideMister(Vector3, float); if it is missing or not
                // static, the delegate stays null and the biome test is used.
                System.Reflection.MethodInfo mi = AccessTools.Method(typeof(Mister), nameof(Mister.InsideMister), new[] { typeof(Vector3), typeof(float) });
                if (mi != null && mi.IsStatic) _insideMister = (System.Func<Vector3, float, bool>)System.Delegate.CreateDelegate(typeof(System.Func<Vector3, float, bool>), mi);
            }
            catch (System.Exception e) { Log.Warn("Clear Sight: Mister.InsideMister not usable, using the biome instead: " + e.Message); }
        }
        if (_insideMister != null)
        {
            // The radius argument is passed as 0. If a call throws, the delegate is dropped, so
            // every later call goes straight to the biome test.
            try { return _insideMister(at, 0f); }
            catch { _insideMister = null; }
        }
        // Fallback test: the player is not in an interior and the biome at their position is
        // Mistlands. It is false while there is no WorldGenerator instance.
        return !p.InInterior() && WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) == Heightmap.Biome.Mistlands;
    }
}
