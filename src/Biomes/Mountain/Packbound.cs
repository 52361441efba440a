using HarmonyLib;
using TelneNia.Fx;
using TelneNia.Spells;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>The Packbound set bonus: spells cast at full health hit harder, and a marked kill starts the howl.</summary>
    internal static class Packbound
    {
        /// <summary>
        /// Seconds after the last marking hit during which a death still counts toward a howl.
        /// </summary>
        private const float KillWindow = 1.5f;

        private static float _empoweredUntil;
        private static float _nextHowl;

        internal static bool Wearing(Character c)
        {
            return c != null && Mountain.SetBonus != null
                && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(Mountain.SetBonus.NameHash());
        }

        public static void Hook()
        {
            SpellBook.OnCast += OnCast;
            Combat.BeforeSpellHit += Empower;
        }

        private static void OnCast(Humanoid caster, Spell spell, Vector3 origin)
        {
            // The empowered window is one shared static, so only the local player's casts may set
            // or clear it.
            if (caster == null || caster != Player.m_localPlayer || !Wearing(caster))
            {
                return;
            }
            // The 0.01 margin absorbs float rounding. With a share of 0.9 and 100 max health, a
            // cast at 89.99 or more still counts. A cast below the threshold also ends an
            // empowerment that is still running.
            if (caster.GetHealth() < caster.GetMaxHealth() * MountainConfig.FullHealthShare.Value - 0.01f)
            {
                _empoweredUntil = 0f;
                return;
            }
            _empoweredUntil = Time.time + MountainConfig.EmpowerWindow.Value;
            SpellFx.Burst("packbound_empowered", origin, Quaternion.identity, 1f, 1f);
        }

        private static void Empower(Character caster, Character target, ref HitData.DamageTypes dmg,
            Skills.SkillType skill)
        {
            // An expiry of 0 is always in the past, so a cleared window never passes this check.
            if (caster == null || caster != Player.m_localPlayer || Time.time > _empoweredUntil
                || !Wearing(caster))
            {
                return;
            }
            // Every damage type is scaled by 1 + bonus. A bonus of 0.25 turns 40 damage into 50.
            dmg.Modify(1f + MountainConfig.FullHealthBonus.Value);
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class MarkHits
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only creatures are tracked. Player targets are never marked.
                if (hit == null || __instance == null || __instance.IsPlayer())
                {
                    return;
                }
                Player me = Player.m_localPlayer;
                if (me == null || hit.GetAttacker() != me || !Wearing(me))
                {
                    return;
                }
                Mark m;
                // A repeat hit keeps its mark and only refreshes the time here.
                if (!Marks.TryGetValue(__instance, out m))
                {
                    Marks[__instance] = m = new Mark { LastHealth = __instance.GetHealth() };
                }
                m.Time = Time.time;
            }

            // The health after the hit has landed, so a creature that this hit kills and that is
            // destroyed before the next update still counts.
            private static void Postfix(Character __instance)
            {
                Mark m;
                if (Marks.TryGetValue(__instance, out m))
                {
                    m.LastHealth = __instance.GetHealth();
                }
            }
        }

        // A creature that dies within the kill window of being marked by you starts a howl.
        public static void Update()
        {
            if (Marks.Count == 0)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            // Finished entries are collected first and removed after the loop, because the
            // dictionary cannot change while it is being enumerated.
            Done.Clear();
            foreach (KeyValuePair<Character, Mark> kv in Marks)
            {
                Character who = kv.Key;
                Mark m = kv.Value;
                if (who == null)
                {
                    // Destroyed before we saw it die. A near-empty one still counts; anything that
                    // survived the hit by more than a scratch does not.
                    if (Time.time - m.Time <= KillWindow && m.LastHealth <= 60f)
                    {
                        Howl(me);
                    }
                    Done.Add(who);
                }
                else if (who.IsDead() || who.GetHealth() <= 0f)
                {
                    Howl(me);
                    Done.Add(who);
                }
                else
                {
                    m.LastHealth = who.GetHealth();
                    // A target that outlives the window is dropped. Hitting it again re-marks it.
                    if (Time.time - m.Time > KillWindow)
                    {
                        Done.Add(who);
                    }
                }
            }
            foreach (Character who in Done)
            {
                Marks.Remove(who);
            }
        }

        // The howl: a burst around you and the pack buff on every friendly player in range.
        private static void Howl(Player me)
        {
            if (me == null || me.IsDead() || !Wearing(me) || Time.time < _nextHowl
                || Mountain.PackHowl == null)
            {
                return;
            }
            // The cooldown starts before anything is buffed. A second kill in the same frame is
            // therefore turned away by the check above.
            _nextHowl = Time.time + MountainConfig.KillHowlCooldown.Value;
            float radius = MountainConfig.HowlRadius.Value;
            Vector3 center = me.transform.position;
            // The burst scales with the radius: a radius of 12 gives scale 2.
            SpellFx.Burst("packbound_howl", center, me.transform.rotation, radius / 6f, 2.5f);
            int hash = Mountain.PackHowl.NameHash();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead())
                {
                    continue;
                }
                if ((p.transform.position - center).magnitude > radius)
                {
                    continue;
                }
                // The howler is always buffed. Other players are buffed only if they are not
                // enemies of the howler.
                if (p == me || !BaseAI.IsEnemy(me, p))
                {
                    p.GetSEMan().AddStatusEffect(hash, true, 0, 0f, -1);
                }
            }
        }

        // The drink's burst when the chowder is eaten.
		[HarmonyPatch(typeof(Player), "ConsumeItem")]
		private static class ChowderEffect
		{
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // The shared name is matched against a key built at run time. If __result is false
                // the item was not consumed, so no burst plays.
                if (__result && item != null
                    && item.m_shared.m_name == "$item_" + Mountain.Chowder.ToLowerInvariant())
                {
                    SpellFx.Burst("skyfrostchowder_drink", __instance.transform.position,
                        __instance.transform.rotation, 1f, 2.5f, __instance);
                }
            }
        }

        private class Mark
        {
            public float Time;
            /// <summary>
            /// The health seen on the last update or after the last marking hit. It decides the
            /// case where the creature is destroyed before it is seen dying.
            /// </summary>
            public float LastHealth;
        }

        private static readonly Dictionary<Character, Mark> Marks = new Dictionary<Character, Mark>();
        private static readonly List<Character> Done = new List<Character>();
    }
}
