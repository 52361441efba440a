using HarmonyLib;
using TelneNia.Fx;

namespace TelneNia.Biomes.BlackForest;

// Black Forest set bonus: extra damage to the undead while it is active, plus the Wisp-Eye Broth drink effect.
internal static class Gravewarden
{
    /// <summary>
    /// A multiplier, not a percentage. For example, a config value of 0.25 gives 1.25, so a
    /// 40-damage hit becomes 50.
    /// </summary>
    public static float UndeadBonus => 1.0f + BlackForestConfig.UndeadBonus.Value;

    /// <summary>
    /// Returns false when the set bonus effect was never created, so the damage patch does nothing.
    /// </summary>
    internal static bool Wearing(Character c)
        => c != null && BlackForest.SetBonus != null && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(BlackForest.SetBonus.NameHash());

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class UndeadDamage
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only hits whose attacker is a Player count, so creature and trap damage is never
            // scaled.
            if (hit == null || !(hit.GetAttacker() is Player p))
                return;
            if (!Wearing(p) || !BlackForestSpells.IsUndead(__instance))
                return;

            // This runs as a prefix, so the scaled damage is what Damage then applies. It scales
            // every damage type in the hit.
            hit.m_damage.Modify(UndeadBonus);
        }
    }

    // Wisp-eye broth effect. Vanilla Player.ConsumeItem adds the food and the item's SE.
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    private static class BrothEffect
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // The check fails when the item was not consumed, so the flash plays only for a broth
            // actually drunk.
            if (!__result || item == null || item.m_shared.m_name != ("$item_" + BlackForest.Broth.ToLowerInvariant()))
                return;

            // A flash where you drink it; the status icon does the explaining.
            SpellFx.Burst("wispeyebroth_drink", __instance.transform.position, __instance.transform.rotation, 1.0f, 2.5f, __instance, UnityEngine.Vector3.zero);
        }
    }
}
