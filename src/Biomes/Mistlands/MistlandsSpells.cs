using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Mistlands
{
    /// <summary>
    /// The Mistlands spells: their network prefabs, their status effects and their registration.
    /// </summary>
    internal static class MistlandsSpells
    {
        public static GameObject MarkPrefab;           // MagicEchoMark
        public static GameObject WellPrefab;           // MagicGravityWell
        public static GameObject TrailPrefab;          // MagicMistTrail
        public static GameObject WavePrefab;           // MagicEchoWave

        public static EchoPulseSpell EchoPulse;
        public static GravityWellSpell GravityWell;
        public static MistwalkSpell Mistwalk;

        // the trail's slow and the Mistwalk status effect's name hash
        internal static int TrailSlowHash;
        /// <summary>
        /// Both are 0 until Register has run.
        /// </summary>
        internal static int WalkHash;

        /// <summary>Network prefabs first, then the custom status effects, then the three spells.</summary>
        public static void Register()
        {
            MarkPrefab = Networked("MagicEchoMark").AddComponent<EchoMark>().gameObject;

            WavePrefab = Networked("MagicEchoWave").AddComponent<EchoWave>().gameObject;

            WellPrefab = Networked("MagicGravityWell").AddComponent<GravityWellObject>().gameObject;

            TrailPrefab = Networked("MagicMistTrail").AddComponent<MistTrail>().gameObject;

            // The trail slows what steps in it.
            var slow = ScriptableObject.CreateInstance<SE_Stats>();
            // The name is set before NameHash is read below.
            slow.name = "SE_MagicMistTrailSlow";
            slow.m_name = "$se_magicmisttrail";
            slow.m_tooltip = "$se_magicmisttrail_tooltip";
            slow.m_ttl = 0.8f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(slow, false));
            TrailSlowHash = slow.NameHash();

            // Mistwalk's status effect.
            var walk = ScriptableObject.CreateInstance<SE_Mistwalk>();
            walk.name = "SE_MagicMistwalk";
            walk.m_name = "$se_magicmistwalk";
            walk.m_tooltip = "$se_magicmistwalk_tooltip";
            // The Live callback below replaces this value from the config.
            walk.m_ttl = 1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(walk, false));
            WalkHash = walk.NameHash();

            EchoPulse = new EchoPulseSpell();
            SpellBook.Add(EchoPulse);
            GravityWell = new GravityWellSpell();
            SpellBook.Add(GravityWell);
            Mistwalk = new MistwalkSpell();
            SpellBook.Add(Mistwalk);

            // The damage bonus on Echo-marked foes, any spell of this mod.
            Combat.BeforeSpellHit += EchoMark.BonusDamage;

            // At the defaults the walk TTL comes to 0.3 + 0.15 + 0.6 = 1.05 s, and the trail
            // modifier to -0.45.
            Cfg.Live(() =>
            {
                // The modifier is the negative of the config share.
                slow.m_speedModifier = -MistlandsConfig.TrailSlow.Value;
                // TTL is kept just over the dash itself.
                walk.m_ttl = MistlandsConfig.WalkTime.Value + MistlandsConfig.WalkGrace.Value + 0.6f;
                // Eitr costs and Grimoire cooldowns follow the config live.
                EchoPulse.Eitr = MistlandsConfig.EchoEitr.Value;
                EchoPulse.GrimoireCooldown = MistlandsConfig.EchoCooldown.Value;
                GravityWell.Eitr = MistlandsConfig.WellEitr.Value;
                GravityWell.GrimoireCooldown = MistlandsConfig.WellCooldown.Value;
                Mistwalk.Eitr = MistlandsConfig.WalkEitr.Value;
                Mistwalk.GrimoireCooldown = MistlandsConfig.WalkCooldown.Value;
            });
        }

        /// <summary>
        /// Not persistent, so instances are not kept in the world save. Each prefab is registered
        /// with Jotunn's PrefabManager.
        /// </summary>
        private static GameObject Networked(string name)
        {
            GameObject go = SpellFx.EmptyPrefab(name, true);
            go.GetComponent<ZNetView>().m_persistent = false;
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        internal static Character Resolve(ZDOID id)
        {
            // Returns null for ZDOID.None, before the scene exists, when the object is not loaded
            // here, or when it has no Character.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        internal static ZDOID IdOf(Character c)
        {
            // The inverse of Resolve. Returns ZDOID.None for null, a missing view, or a view that
            // is no longer valid.
            ZNetView zn = c != null ? c.GetComponent<ZNetView>() : null;
            return zn != null && zn.IsValid() ? zn.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>Adds a status effect by its name hash; a failure is logged once.</summary>
        internal static void Afflict(Character c, int hash)
        {
            // Null characters, dead ones and ones without an SEMan are skipped without a log.
            if (c == null || c.IsDead() || c.GetSEMan() == null) return;
            try { c.GetSEMan().AddStatusEffect(hash, true, 0, 0f, -1); }
            catch (Exception e) { Log.WarnOnce("se:mistlands", "Mistlands status effect: " + e.Message); }
        }

        internal static bool Sees(Vector3 from, Vector3 to)
        {
            // True when nothing on the BlackForestSpells.SolidMask layers lies between the two
            // points.
            return !Physics.Linecast(from, to, BlackForestSpells.SolidMask);
        }

        /// <summary>Knockback for a shove of about <paramref name="meters"/>, scaled by the target's mass.</summary>
        internal static float PushForMeters(Character c, float meters)
        {
            if (c == null || meters <= 0f) return 0f;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            // A missing rigidbody counts as mass 10, and smaller masses are raised to 0.5.
            // Example: a 3 m shove on mass 10 gives sqrt(600) * 10 / 2.5 ≈ 98, and a 10 m shove
            // gives about 179.
            float m = rb != null ? Mathf.Max(0.5f, rb.mass) : 10f;
            return Mathf.Sqrt(200f * meters) * m / 2.5f;
        }
    }
}
