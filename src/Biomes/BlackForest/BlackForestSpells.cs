/*
 * Builds the runtime objects for the Black Forest spells. Register creates network prefabs for the
 * seeker, small wisp, glob and lantern, registers the entomb and slow status effects and stores
 * their name hashes, and adds the three spells to SpellBook. Register also hooks a Cfg.Live
 * callback that copies config values onto those effects and spells. The file also holds shared
 * helpers: an undead test, a ground probe against solid layers, and a destroy that respects
 * network ownership.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest
{
    internal static class BlackForestSpells
    {
        /// <summary>
        /// Stays null until Register runs. WispSeekerSpell.Cast instantiates SeekerPrefab.
        /// </summary>
        public static GameObject SeekerPrefab, WispPrefab, GlobPrefab, LanternPrefab;
        public static WispSeekerSpell WispSeeker;
        public static AmberEntombSpell AmberEntomb;
        public static BarrowLanternSpell BarrowLantern;

        /// <summary>
        /// Name hashes of the two status effects, set in Register for lookups by hash.
        /// </summary>
        internal static int EntombHash, SlowHash;
        internal static int SolidMask
        {
            get
            {
                // Computed on first read. Because 0 doubles as "not yet computed", a mask that
                // came out as 0 would be recomputed on every read.
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _mask;
            }
        }
        private static int _mask;

        public static void Register()
        {
            // The big seeker and the small wisp use the same WispSeeker component, told apart only
            // by Small.
            SeekerPrefab = Mover("MagicWispSeeker", "wispseeker_projectile");
            SeekerPrefab.AddComponent<WispSeeker>().Small = false;
            WispPrefab = Mover("MagicWispSeekerWisp", "wispseeker_wisp");
            WispPrefab.AddComponent<WispSeeker>().Small = true;
            GlobPrefab = Mover("MagicAmberGlob", "amberentomb_glob");
            GlobPrefab.AddComponent<AmberGlob>();
            // The lantern is not built with Mover, so it gets no ZSyncTransform or FxVisual. It is
            // registered by hand instead.
            LanternPrefab = SpellFx.EmptyPrefab("MagicBarrowLantern", true);
            // Non-persistent, so a lantern is not kept in the saved world.
            LanternPrefab.GetComponent<ZNetView>().m_persistent = false;
            LanternPrefab.AddComponent<BarrowLanternObject>();
            PrefabManager.Instance.AddPrefab(LanternPrefab);

            var entomb = ScriptableObject.CreateInstance<SE_AmberEntomb>();
            entomb.name = "SE_MagicAmberEntomb";
            entomb.m_name = "$se_magicamberentomb";
            entomb.m_tooltip = "$se_magicamberentomb_tooltip";
            // A speed modifier of -1 cancels movement while entombed.
            entomb.m_speedModifier = -1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(entomb, false));
            EntombHash = entomb.NameHash();

            var slow = ScriptableObject.CreateInstance<SE_AmberSlow>();
            slow.name = "SE_MagicAmberSlow";
            slow.m_name = "$se_magicamberslow";
            slow.m_tooltip = "$se_magicamberslow_tooltip";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(slow, false));
            SlowHash = slow.NameHash();

            WispSeeker = new WispSeekerSpell();
            SpellBook.Add(WispSeeker);
            AmberEntomb = new AmberEntombSpell();
            SpellBook.Add(AmberEntomb);
            BarrowLantern = new BarrowLanternSpell();
            SpellBook.Add(BarrowLantern);

            // The callback captures entomb and slow, and writes current config into them and into
            // the three spell objects, replacing the constructor defaults.
            Cfg.Live(() =>
            {
                entomb.m_ttl = SE_AmberEntomb.Duration;
                slow.m_ttl = SE_AmberSlow.Duration;
                // SlowAmount is a positive fraction, so it is negated: 0.6 becomes -0.6.
                slow.m_speedModifier = -BlackForestConfig.SlowAmount.Value;
                WispSeeker.Eitr = BlackForestConfig.SeekerEitr.Value;
                WispSeeker.GrimoireCooldown = BlackForestConfig.SeekerCooldown.Value;
                AmberEntomb.Eitr = BlackForestConfig.EntombEitr.Value;
                AmberEntomb.GrimoireCooldown = BlackForestConfig.EntombCooldown.Value;
                BarrowLantern.Eitr = BlackForestConfig.LanternEitr.Value;
                BarrowLantern.GrimoireCooldown = BlackForestConfig.LanternCooldown.Value;
            });
        }

        /// <summary>
        /// Builds a non-persistent networked prefab whose position and rotation are synced, with an
        /// FxVisual bound to the given effect key.
        /// </summary>
        private static GameObject Mover(string name, string fxKey)
        {
            var go = SpellFx.EmptyPrefab(name, true);
            go.GetComponent<ZNetView>().m_persistent = false;
            var zsync = go.AddComponent<ZSyncTransform>();
            zsync.m_syncPosition = true;
            zsync.m_syncRotation = true;
            go.AddComponent<FxVisual>().Key = fxKey;
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        /// <summary>Faction wins; the name check is a fallback for skeleton/ghost types and mods.</summary>
        internal static bool IsUndead(Character c)
        {
            // Names are lowercased first, so "$enemy_Draugr" matches "draugr". A null name becomes
            // empty and matches nothing.
            if (c == null) return false;
            if (c.m_faction == Character.Faction.Undead) return true;
            var n = (c.m_name ?? "").ToLowerInvariant();
            return n.Contains("skeleton") || n.Contains("ghost") || n.Contains("draugr") || n.Contains("wraith");
        }

        /// <summary>
        /// Casts down from up metres above p over up + down metres. With the defaults that spans 1
        /// m above p to 30 m below it. It falls back to Combat.Ground when nothing solid is hit.
        /// </summary>
        internal static Vector3 Floor(Vector3 p, float up = 1f, float down = 30f)
        {
            if (Physics.Raycast(p + Vector3.up * up, Vector3.down, out var h, up + down, SolidMask)) return h.point;
            return Spells.Combat.Ground(p);
        }

        /// <summary>Only the owner may destroy a networked object.</summary>
        internal static void Kill(GameObject go)
        {
            // A valid view owned by someone else falls through both branches, leaving the object
            // alone. Objects with no view or an invalid view are destroyed locally.
            if (go == null) return;
            var z = go.GetComponent<ZNetView>();
            if (z != null && z.IsValid() && z.IsOwner()) ZNetScene.instance.Destroy(go);
            else if (z == null || !z.IsValid()) Object.Destroy(go);
        }
    }
}
