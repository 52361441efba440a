using HarmonyLib;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Grimoire
{
    /// No-slow rune: magic attacks keep full move speed. Once StartAttack has
    /// set up the attack, its speed factors are lifted back to 1.
    internal static class SteadyCast
    {
        /// <summary>
        /// Gives direct access to Humanoid's non-public m_currentAttack.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class FullStride
        {
            /// <summary>
            /// Low priority runs this postfix after other StartAttack postfixes, so their speed
            /// factors are overwritten.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // __result is false when the attack did not start, including while the chooser
                // wheel blocks it.
                if (__result && __instance is Player p && p == Player.m_localPlayer
                    && SpellBook.IsMagicWeapon(__instance.GetCurrentWeapon())
                    && GrimoireBook.TierOf(GrimoireBook.Equipped(p)) is { NoCastSlow: true })
                {
                    Attack a = CurrentAttack(__instance);
                    if (a == null) return;
                    a.m_speedFactor = 1f;
                    a.m_speedFactorRotation = 1f;
                }
            }
        }
    }
}
