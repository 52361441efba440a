/*
 * Builds the runtime pieces of the Plains spells. Register creates three network prefabs, four
 * status effects and the three spell objects, and adds them to Jotunn and the SpellBook. It then
 * hooks a Cfg.Live callback that copies config values into the status effects and spells. The
 * prefabs, spells and status-effect hashes are static, so other code can read them, but they stay
 * null or 0 until Register has run. Register must follow PlainsConfig.Bind, because the callback
 * reads its entries. The helpers map between Character and ZDOID, apply a status effect by hash,
 * and measure how close a segment passes to a character's body.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Plains
{
    // The three spells, their prefabs and the status effects they put on foes.
    internal static class PlainsSpells
    {
        public static GameObject BoltPrefab, MarkPrefab, PoolPrefab;
        public static NeedleVolleySpell NeedleVolley;
        public static PitchGeyserSpell PitchGeyser;
        public static KingbrandSpell Kingbrand;
        // name hashes of the registered status effects
        internal static int GlueHash, BossGlueHash, PoolSlowHash, BlindHash;

        public static void Register()
        {
            BoltPrefab = SpellFx.EmptyPrefab("MagicNeedleBolt", true);
            // Non-persistent, so stingers are not saved with the world.
            BoltPrefab.GetComponent<ZNetView>().m_persistent = false;
            // Only the bolt gets ZSyncTransform, because it is the one prefab that moves after
            // spawning.
            ZSyncTransform zsync = BoltPrefab.AddComponent<ZSyncTransform>();
            zsync.m_syncPosition = zsync.m_syncRotation = true;
            BoltPrefab.AddComponent<FxVisual>().Key = "needlevolley_bolt";
            BoltPrefab.AddComponent<NeedleBolt>();
            PrefabManager.Instance.AddPrefab(BoltPrefab);

            MarkPrefab = SpellFx.EmptyPrefab("MagicPiercedMark", true);
            MarkPrefab.GetComponent<ZNetView>().m_persistent = false;
            MarkPrefab.AddComponent<PiercedMark>();
            PrefabManager.Instance.AddPrefab(MarkPrefab);

            PoolPrefab = SpellFx.EmptyPrefab("MagicPitchPool", true);
            PoolPrefab.GetComponent<ZNetView>().m_persistent = false;
            PoolPrefab.AddComponent<PitchPool>();
            PrefabManager.Instance.AddPrefab(PoolPrefab);

            SE_Stats glue = ScriptableObject.CreateInstance<SE_Stats>();
            glue.name = "SE_MagicPitchGlued";
            glue.m_name = "$se_magicpitchglued";
            glue.m_tooltip = "$se_magicpitchglued_tooltip";
            // A modifier of -1 removes all movement, which is what sticks foes in place. The
            // lifetime comes from the live callback.
            glue.m_speedModifier = -1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(glue, false));
            GlueHash = glue.NameHash();

            // Shares the display name and tooltip with the normal glue, but starts with no speed
            // modifier. The live callback turns BossSlow into one.
            SE_Stats bossGlue = ScriptableObject.CreateInstance<SE_Stats>();
            bossGlue.name = "SE_MagicPitchGluedBoss";
            bossGlue.m_name = "$se_magicpitchglued";
            bossGlue.m_tooltip = "$se_magicpitchglued_tooltip";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(bossGlue, false));
            BossGlueHash = bossGlue.NameHash();

            SE_Stats poolSlow = ScriptableObject.CreateInstance<SE_Stats>();
            poolSlow.name = "SE_MagicPitchSlow";
            poolSlow.m_name = "$se_magicpitchslow";
            poolSlow.m_tooltip = "$se_magicpitchslow_tooltip";
            // A fixed 0.8 s lifetime. Afflict resets the time on each application, so the slow
            // lapses 0.8 s after the last one.
            poolSlow.m_ttl = 0.8f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(poolSlow, false));
            PoolSlowHash = poolSlow.NameHash();

            SE_SunBlind blind = ScriptableObject.CreateInstance<SE_SunBlind>();
            blind.name = "SE_MagicSunBlind";
            blind.m_name = "$se_magicsunblind";
            blind.m_tooltip = "$se_magicsunblind_tooltip";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(blind, false));
            BlindHash = blind.NameHash();

            NeedleVolley = new NeedleVolleySpell();
            SpellBook.Add(NeedleVolley);
            PitchGeyser = new PitchGeyserSpell();
            SpellBook.Add(PitchGeyser);
            Kingbrand = new KingbrandSpell();
            SpellBook.Add(Kingbrand);

            // The lambda captures the four status-effect locals, so later config changes reach the
            // same registered instances.
            Cfg.Live(() =>
            {
                // live config: the status effects and spells follow their entries
                glue.m_ttl = PlainsConfig.GlueDuration.Value;
                bossGlue.m_ttl = PlainsConfig.GlueDuration.Value; bossGlue.m_speedModifier = -PlainsConfig.BossSlow.Value;
                poolSlow.m_speedModifier = -PlainsConfig.PoolSlow.Value;
                blind.m_ttl = PlainsConfig.BlindDuration.Value; blind.m_speedModifier = -PlainsConfig.BlindSlow.Value;
                NeedleVolley.Eitr = PlainsConfig.NeedleEitr.Value; NeedleVolley.GrimoireCooldown = PlainsConfig.NeedleCooldown.Value;
                PitchGeyser.Eitr = PlainsConfig.GeyserEitr.Value; PitchGeyser.GrimoireCooldown = PlainsConfig.GeyserCooldown.Value;
                Kingbrand.Eitr = PlainsConfig.BrandEitr.Value; Kingbrand.GrimoireCooldown = PlainsConfig.BrandCooldown.Value;
            });
        }

        /// <summary>
        /// Returns null when the id is None, there is no scene, no instance is loaded for the id,
        /// or the object has no Character.
        /// </summary>
        internal static Character Resolve(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) { return null; }
            GameObject g = ZNetScene.instance.FindInstance(id);
            return g != null ? g.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Returns None for a null character, a missing ZNetView, or a view that is no longer
        /// valid.
        /// </summary>
        internal static ZDOID IdOf(Character c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        }

        // puts a status effect on a living character
        internal static void Afflict(Character c, int hash)
        {
            // Dead foes and characters without a status manager are skipped.
            if (c == null || c.IsDead() || c.GetSEMan() == null) { return; }
            // The true argument resets the timer of an effect that is already active. Failures are
            // logged once under the "se:plains" key, so they do not flood the log.
            try { c.GetSEMan().AddStatusEffect(hash, true); }
            catch (System.Exception e) { Log.WarnOnce("se:plains", "Plains status effect: " + e.Message); }
        }

        // shortest distance from the segment a-b, sampled at five points, to the body axis of the character
        internal static float BodyDistance(Character c, Vector3 a, Vector3 b)
        {
            // The body axis runs from one radius above the feet to one radius below the top. For
            // radius 0.5 and height 2, it spans 0.5 m to 1.5 m up.
            float r = c.GetRadius();
            Vector3 lo = c.transform.position + Vector3.up * r;
            // Max keeps hi at or above lo when the height is under twice the radius. Then dir is
            // zero, and every sample is measured to lo.
            Vector3 hi = c.transform.position + Vector3.up * Mathf.Max(r, c.GetHeight() - r);
            Vector3 dir = hi - lo;
            float best = float.MaxValue;
            for (int i = 0; i <= 4; i++)
            {
                Vector3 s = Vector3.Lerp(a, b, i / 4f);
                // Projects the sample onto the axis and clamps it to the ends. A sample 1 m up and
                // 0.8 m to the side of the 0.5–1.5 m axis gives t = 0.5 and a distance of 0.8.
                float t = dir.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector3.Dot(s - lo, dir) / dir.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (s - (lo + dir * t)).magnitude);
            }
            return best;
        }
    }
}
