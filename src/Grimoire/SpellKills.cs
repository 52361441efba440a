/*
 * Heals the local player when a non-player they hit with a spell dies shortly afterward, if the
 * equipped grimoire tier grants a kill heal. Combat.OnSpellHit, subscribed once by Hook, records a
 * Mark per target with hit time, summed damage and last seen health. Update, which must be called
 * regularly, checks each marked target, heals for deaths, and drops marks once the window passes.
 * Heal rereads the equipped tier when it fires, so the amount follows the book worn at the time of
 * death.
 */
using System.Collections.Generic;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Grimoire
{
    /// Kill rune: a death shortly after one of the caster's magic impacts
    /// heals. Window-based, so bounce/swarm kills count.
    internal static class SpellKills
    {
        /// <summary>
        /// Seconds after the latest hit during which a target's disappearance can still count as a
        /// kill.
        /// </summary>
        private const float Window = 1.5f;
        /// <summary>
        /// Keyed by target character; one mark per target, refreshed by each new hit.
        /// </summary>
        private static readonly Dictionary<Character, Mark> Marks = new Dictionary<Character, Mark>();
        /// <summary>
        /// Reused scratch list, since Marks cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Character> Done = new List<Character>();
        private static bool _hooked;

        /// <summary>
        /// Time is the latest hit, Damage the total spell damage since the mark was made,
        /// LastHealth the health seen at creation or in the last Update.
        /// </summary>
        private class Mark { public float Time, Damage, LastHealth; }

        public static void Hook()
        {
            // The guard keeps repeated calls from subscribing OnHit more than once, which would
            // count each hit's damage twice.
            if (_hooked) return;
            _hooked = true;
            Combat.OnSpellHit += OnHit;
        }

        private static void OnHit(Character caster, Character target, HitData.DamageTypes dmg, Skills.SkillType skill)
        {
            // Only the local player's hits on non-player targets are tracked.
            if (caster == null || caster != Player.m_localPlayer || target == null || target.IsPlayer()) return;
            // no Mark allocs for non-grimoire casters
            GrimoireBook.Tier tier = GrimoireBook.TierOf(GrimoireBook.Equipped((Player)caster));
            if (tier == null || (tier.KillHeal <= 0 && tier.KillHealFraction <= 0)) return;
            if (!Marks.TryGetValue(target, out Mark m))
                Marks[target] = m = new Mark { LastHealth = target.GetHealth() };
            m.Time = Time.time;
            // Damage keeps adding up while hits land inside the window, since the mark is kept and
            // only Time is refreshed.
            m.Damage += dmg.GetTotalDamage();
        }

        public static void Update()
        {
            if (Marks.Count == 0) return;
            Player me = Player.m_localPlayer;
            Done.Clear();
            foreach (var kv in Marks)
            {
                Character t = kv.Key;
                Mark m = kv.Value;
                // A destroyed Unity object compares equal to null, so a target removed from the
                // world shows up as gone.
                bool gone = t == null;
                if (!gone && (t.IsDead() || t.GetHealth() <= 0))
                {
                    // A target seen dead or at zero health while still marked heals once and is
                    // then dropped.
                    Heal(me);
                    Done.Add(t);
                    continue;
                }
                if (gone)
                {
                    // A vanished target counts as a kill only within the window and if its last
                    // seen health was at most 1.5 times the damage dealt plus one: 40 damage
                    // allows up to 61 health.
                    if (Time.time - m.Time <= Window && m.LastHealth <= m.Damage * Window + 1f) Heal(me);
                    Done.Add(t);
                }
                else
                {
                    // Health is refreshed on every Update so the vanish check uses the latest
                    // value.
                    m.LastHealth = t.GetHealth();
                    // Live targets not hit again within the window are forgotten.
                    if (Time.time - m.Time > Window) Done.Add(t);
                }
            }
            foreach (Character t in Done) Marks.Remove(t);
        }

        private static void Heal(Player me)
        {
            if (me == null || me.IsDead()) return;
            GrimoireBook.Tier tier = GrimoireBook.TierOf(GrimoireBook.Equipped(me));
            if (tier == null) return;
            // Flat heal plus a share of max health: KillHeal 5 and a fraction of 0.02 on 200 max
            // health gives 9.
            float heal = tier.KillHeal + tier.KillHealFraction * me.GetMaxHealth();
            if (heal > 0) me.Heal(heal, true);
        }
    }
}
