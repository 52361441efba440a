using HarmonyLib;
using TelneNia.Fx;
using UnityEngine;

namespace TelneNia.Biomes.Plains
{
    /// <summary>
    /// The set's whole word: you wear the sun. Deathsquito stings bite less hard, and
    /// your eitr regenerates faster while the sun is actually up over your head.
    /// </summary>
    internal class SE_Sunsworn : SE_Stats
    {
        // Hits from a deathsquito are cut by the configured share.
        public override void OnDamaged(HitData hit, Character attacker)
        {
            // The base effect runs first, and the share below applies on top of it.
            base.OnDamaged(hit, attacker);
            if (hit == null || attacker == null) return;
            // Any prefab whose name starts with "Deathsquito" counts.
            if (!Utils.GetPrefabName(attacker.gameObject).StartsWith("Deathsquito")) return;

            // A share of 0.5 scales the hit to half. The clamp means a share above 1 gives 0, and
            // a negative share never raises damage.
            hit.ApplyModifier(Mathf.Clamp01(1f - PlainsConfig.SquitoReduction.Value));
        }

        public override void ModifyEitrRegen(ref float eitrRegen)
        {
            base.ModifyEitrRegen(ref eitrRegen);
            // A value of 0.2 multiplies the regen, as already adjusted by the base, by 1.2.
            if (Sunsworn.InDaylight(m_character)) eitrRegen *= 1f + PlainsConfig.DaylightEitrRegen.Value;
        }
    }

    /// <summary>The pieces the effect asks about, kept with it.</summary>
    internal static class Sunsworn
    {
        // Nothing to subscribe to: the effect queries the state when it needs it.
        public static void Hook() { }

        /// <summary>
        /// "You can see the sun": day, not inside, not under a roof. It is day in a
        /// cave too, so this has to check shelter and interior both, not just the clock.
        /// </summary>
        internal static bool InDaylight(Character c)
        {
            if (c == null || EnvMan.instance == null) return false;
            if (!EnvMan.IsDay()) return false;
            if (c.InInterior()) return false;
            // Only players are checked for shelter. Other characters only need to be outside an
            // interior.
            if (c is Player p && p.InShelter()) return false;
            return true;
        }

        // The Cloudberry Sun Tart's eating flourish, hung on Player.ConsumeItem: after a
        // successful meal of the tart, a burst of sun plays at the player.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class TartEffect
        {
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // A refused meal gets no burst.
                if (!__result || item == null) return;
                // m_name holds the token, here "$item_magiccloudberrysuntart".
                if (item.m_shared.m_name != "$item_" + Plains.Tart.ToLowerInvariant()) return;
                SpellFx.Burst("suntart_eat", __instance.transform.position,
                    __instance.transform.rotation, 1f, 2.5f, __instance);
            }
        }
    }
}
