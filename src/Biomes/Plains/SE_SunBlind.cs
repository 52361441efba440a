using HarmonyLib;

namespace TelneNia.Biomes.Plains
{
    /// <summary>
    /// Dazzled by a sun-flare: the creature loses its target every tick and cannot
    /// start an attack while the effect lasts.
    /// </summary>
    internal class SE_SunBlind : SE_Stats
    {
        // try/catch because the field may be missing, and then there is no FieldRef
        // to use; the effect then simply skips clearing it.
        private static AccessTools.FieldRef<MonsterAI, T> Ref<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<MonsterAI, T>(name); }
            catch { return null; }
        }

        /// <summary>
        /// Both are resolved once, when the type loads. Either may be null, and each is checked
        /// before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = Ref<Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = Ref<StaticTarget>("m_targetStatic");

        public override void UpdateStatusEffect(float dt)
        {
            // The base update runs first, so the stat effects and the timer still run for the
            // creatures skipped below.
            base.UpdateStatusEffect(dt);
            // Players are never touched. Only a MonsterAI carries the target fields cleared here.
            if (m_character == null || m_character.IsPlayer()) return;

            MonsterAI ai = m_character.GetBaseAI() as MonsterAI;
            if (ai != null)
            {
                try
                {
                    // This clears the target every tick, so any target the AI picks up again lasts
                    // at most one update.
                    if (TargetCreature != null) TargetCreature(ai) = null;
                    if (TargetStatic != null) TargetStatic(ai) = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// While a non-player humanoid is blinded it cannot start an attack: the swing
        /// is refused where the game starts it.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class NoAttacks
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // A zero hash counts as no blind effect, and the game's own StartAttack runs.
                if (__instance == null || __instance.IsPlayer() || PlainsSpells.BlindHash == 0) return true;
                SEMan sem = __instance.GetSEMan();
                if (sem == null || !sem.HaveStatusEffect(PlainsSpells.BlindHash)) return true;
                // Returning false skips the original, and the caller sees the attack as not
                // started.
                __result = false;                     // can't swing what you can't see
                return false;
            }
        }
    }
}
