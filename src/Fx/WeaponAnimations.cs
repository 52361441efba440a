using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>
    /// Wands' own cast animations ([Animations] CustomWandAnimations): while a registered wand attacks, the
    /// wielder's animator runs an override controller that plays our clip in place of the vanilla one, with
    /// the attack trigger moved to the swap's TriggerTime. A clip missing from the bundles keeps the game's.
    /// </summary>
    internal static class WeaponAnimations
    {
        internal class Swap
        {
            public string VanillaClip;
            public string OurClip;
            /// <summary>When the attack fires, as a fraction of OurClip's length.</summary>
            public float TriggerTime;
        }

        private static readonly Dictionary<string, Swap[]> ByPrefab = new Dictionary<string, Swap[]>();
        /// <summary>Each animator's own controller while an override is on it.</summary>
        private static readonly Dictionary<Animator, RuntimeAnimatorController> Original = new Dictionary<Animator, RuntimeAnimatorController>();
        /// <summary>By wand and base controller; null when none of the wand's clips loaded.</summary>
        private static readonly Dictionary<string, AnimatorOverrideController> Overrides = new Dictionary<string, AnimatorOverrideController>();
        private static readonly HashSet<AnimationClip> Timed = new HashSet<AnimationClip>();

        public static void Register(string prefabName, params Swap[] swaps) => ByPrefab[prefabName] = swaps;

        /// <summary>Puts the wand's override on the attacker's animator, or takes it off for any other weapon.</summary>
        private static void Use(Humanoid h)
        {
            var anim = h.GetComponentInChildren<Animator>();
            if (anim == null) return;
            var weapon = h.GetCurrentWeapon();
            string prefab = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            AnimatorOverrideController aoc = null;
            if (prefab != null && MagicPlugin.CustomWandAnimations?.Value == true && ByPrefab.TryGetValue(prefab, out var swaps))
            {
                var baseCtrl = Original.TryGetValue(anim, out var o) ? o : anim.runtimeAnimatorController;
                if (baseCtrl != null) aoc = Override(prefab, baseCtrl, swaps);
            }
            if (aoc != null)
            {
                if (!Original.ContainsKey(anim)) Original[anim] = anim.runtimeAnimatorController;
                if (anim.runtimeAnimatorController != aoc) anim.runtimeAnimatorController = aoc;
            }
            else if (Original.TryGetValue(anim, out var orig))
            {
                anim.runtimeAnimatorController = orig;
                Original.Remove(anim);
            }
        }

        private static AnimatorOverrideController Override(string prefab, RuntimeAnimatorController baseCtrl, Swap[] swaps)
        {
            string key = prefab + ":" + baseCtrl.GetInstanceID();
            if (Overrides.TryGetValue(key, out var aoc)) return aoc;
            aoc = new AnimatorOverrideController(baseCtrl) { name = prefab + "_anims" };
            int n = 0;
            foreach (var s in swaps)
            {
                var clip = Bundles.Get<AnimationClip>(s.OurClip);
                if (clip == null)
                {
                    Log.Verbose(prefab + ": no clip '" + s.OurClip + "' in the bundles, keeping '" + s.VanillaClip + "'");
                    continue;
                }
                if (Timed.Add(clip))
                    clip.events = clip.events.Where(e => e.functionName != "OnAttackTrigger")
                        .Append(new AnimationEvent { functionName = "OnAttackTrigger", time = s.TriggerTime * clip.length }).ToArray();
                aoc[s.VanillaClip] = clip;
                n++;
            }
            if (n == 0) aoc = null;
            Overrides[key] = aoc;
            return aoc;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class StartAttackPatch
        {
            private static void Prefix(Humanoid __instance) => Use(__instance);
        }
    }
}
