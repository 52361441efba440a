using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace TelneNia.Biomes.Swamp
{
    /// <summary>Bog-Blooded set: landed blood-magic hits heal the wearer, and the wet effect's
    /// reduced eitr regen is ignored while the set is worn.</summary>
    internal static class BogBlooded
    {
        private static float _nextFx;

        /// <summary>
        /// Reads StatusEffect's private m_character field without reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, Character> CharacterOf =
            AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");

        /// <summary>
        /// The null checks use Unity's equality, so destroyed objects count as
        /// null.
        /// </summary>
        internal static bool Wearing(Character c) => c != null && Swamp.SetBonus != null && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(Swamp.SetBonus.NameHash());

        public static void Hook() { TelneNia.Spells.Combat.OnSpellHit += Lifesteal; }

        /// <summary>Heals the local caster by a share of the hit's damage, capped, with a burst
        /// effect at most every 0.6 seconds.</summary>
        private static void Lifesteal(Character caster, Character target, HitData.DamageTypes dmg, Skills.SkillType skill)
        {
            // Only blood-magic hits by the local player count. Each client heals only its own
            // player.
            if (skill != Skills.SkillType.BloodMagic || caster == null
                || caster != Player.m_localPlayer || caster.IsDead() || !Wearing(caster)) return;
            // For example, 40 damage at a Lifesteal of 0.1 gives 4, capped at LifestealMax.
            float amount = Mathf.Min(SwampConfig.LifestealMax.Value, dmg.GetTotalDamage() * SwampConfig.Lifesteal.Value);
            // Heals of 0.05 or less are skipped.
            if (amount <= 0.05f) return;
            caster.Heal(amount, false);
            // The heal applies on every hit; only the burst effect is limited to once per 0.6
            // seconds.
            if (Time.time < _nextFx) return;
            _nextFx = Time.time + 0.6f;
            Fx.SpellFx.Burst("bogblooded_lifesteal", caster.transform.position, caster.transform.rotation, 1f, 1f, caster, default);
        }

        [HarmonyPatch]
        private static class WetEitr
        {
            private static MethodBase Target() => Swamp.SafeMethod(typeof(SE_Stats), "ModifyEitrRegen");

            /// <summary>
            /// If ModifyEitrRegen is not found, Prepare returns false and Harmony skips this patch.
            /// </summary>
            private static bool Prepare() => Target() != null;

            private static MethodBase TargetMethod() => Target();

            // Only the wet effect's reduced regen is skipped, and only while the set is worn.
            private static bool Prefix(SE_Stats __instance)
            {
                // Returning true runs the original. Wet regen is skipped only for a multiplier
                // below 1 on a set wearer.
                if (SwampConfig.IgnoreWetEitr == null || !SwampConfig.IgnoreWetEitr.Value
                    || __instance.NameHash() != SwampSpells.WetHash
                    || __instance.m_eitrRegenMultiplier >= 1f) return true;
                return !Wearing(CharacterOf(__instance));
            }
        }

        /// <summary>Drinking the mire turnip brew plays a burst effect on the player.</summary>
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class BrewEffect
        {
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // Compares against "$item_" plus the lower-cased item name, and only when the item
                // was actually consumed.
                if (__result && item != null && item.m_shared.m_name == "$item_" + Swamp.Brew.ToLowerInvariant())
                    Fx.SpellFx.Burst("mirebrew_drink", __instance.transform.position, __instance.transform.rotation, 1f, 2.5f, __instance, default);
            }
        }
    }
}
