/*
 * Applies a worn set bonus through Harmony patches that share one test, Wearing, which looks up
 * the set-bonus status effect on the character. One patch stops passive animals from sensing a
 * distant wearer, one plays an effect after a particular item is consumed, and one lets spell
 * weapons keep more movement speed during an attack. Private game fields are read through field
 * refs built once when the class loads, and both tuning values are reread from config on every
 * use.
 */
using System;
using System.Linq;
using HarmonyLib;
using TelneNia.Controls;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Meadows
{
    internal static class GentleWilds
    {
        public static float CalmRange => MeadowsConfig.CalmRange.Value;
        public static float CastMoveBonus => MeadowsConfig.CastMoveBonus.Value;

        internal static bool Wearing(Character c)
        {
            // Short-circuits to false when the character, the bonus or its status-effect manager
            // is null.
            return c != null && Meadows.SetBonus != null && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(Meadows.SetBonus.NameHash());
        }

        private static readonly AccessTools.FieldRef<BaseAI, float> TimeSinceHurt = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        // Calmer animals: passive animals no longer sense a wearer who is farther away than
        // CalmRange. Animals hurt within the last 20 seconds still react.
        [HarmonyPatch]
        private static class CalmAnimals
        {
            /// <summary>
            /// Patches every instance overload of CanSenseTarget whose first parameter is a
            /// Character, so target binds to that argument.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                return typeof(BaseAI).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Where(m => m.Name == "CanSenseTarget" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(Character));
            }

            private static void Postfix(BaseAI __instance, Character target, ref bool __result)
            {
                // Only ever turns a true result false; an animal that could not sense the player
                // is left as it was.
                if (!__result || !(__instance is AnimalAI) || !(target is Player) || !Wearing(target)) return;
                // An animal hurt 5 seconds ago (under 20) keeps sensing at any range.
                if (TimeSinceHurt(__instance) < 20f) return;
                // With CalmRange 10, a wearer 12 m away is hidden and one 8 m away is still
                // sensed.
                if (Vector3.Distance(__instance.transform.position, target.transform.position) > CalmRange) __result = false;
            }
        }

        // Drinking the Honeyed Tea plays its effect at the mouth. The item name arrives as
        // "$item_" + prefab name, lower-cased.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class TeaSound
        {
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || item == null) return;
                // Compares against the tea's prefab name lower-cased, so a differently cased item
                // name would not match.
                if (item.m_shared.m_name != "$item_" + Meadows.Tea.ToLowerInvariant()) return;
                SpellFx.Burst("honeyedtea_drink", __instance.transform.position + Vector3.up * 1.5f, Quaternion.identity, 1f, 2f, __instance, Vector3.up * 1.5f);
            }
        }

        // Casting in motion: while wearing the set, a humanoid casting a mod staff or wand
        // keeps CastMoveBonus more of its movement speed.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class CastingStride
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                if (!__result || !Wearing(__instance)) return;
                Attack a = CurrentAttack(__instance);
                ItemDrop.ItemData w = __instance.GetCurrentWeapon();
                if (a == null || w == null) return;
                if (!SpellBook.IsWand(w) && SpellBook.ForWeapon(w, false) == null) return;
                // A speed factor of 0.5 with bonus 0.3 becomes 0.8; 0.9 becomes 1, never above
                // full speed.
                a.m_speedFactor = Mathf.Min(1f, a.m_speedFactor + CastMoveBonus);
            }
        }
    }
}
