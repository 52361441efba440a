/*
 * Registers the Swamp magic at startup. It sets up two non-persistent network prefabs carrying the
 * tether and bloom behaviours, the Soaked status effect and the three spells. It then hooks a
 * config callback that copies current settings onto them. It also offers helpers that map
 * characters to and from network ids, and a line-of-sight test used in target picking.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Swamp
{
    internal static class SwampSpells
    {
        public static GameObject TetherPrefab, BloomPrefab;
        public static SiphonTetherSpell SiphonTether;
        public static GraveTideSpell GraveTide;
        public static RotBloomSpell RotBloom;

        internal static int SoakHash;

        public static void Register()
        {
            // Setting m_persistent to false keeps tether and bloom instances out of the saved
            // world.
            TetherPrefab = SpellFx.EmptyPrefab("MagicSiphonTether", true);
            TetherPrefab.GetComponent<ZNetView>().m_persistent = false;
            TetherPrefab.AddComponent<SiphonTetherObject>();
            PrefabManager.Instance.AddPrefab(TetherPrefab);

            BloomPrefab = SpellFx.EmptyPrefab("MagicRotBloom", true);
            BloomPrefab.GetComponent<ZNetView>().m_persistent = false;
            BloomPrefab.AddComponent<RotBloomObject>();
            PrefabManager.Instance.AddPrefab(BloomPrefab);

            SE_Soaked soak = ScriptableObject.CreateInstance<SE_Soaked>();
            soak.name = "SE_MagicSoaked";
            soak.m_name = "$se_magicsoaked";
            soak.m_tooltip = "$se_magicsoaked_tooltip";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(soak, false));
            // Taken after the effect is named, so lookups by this hash match SE_MagicSoaked.
            SoakHash = soak.NameHash();

            SiphonTether = new SiphonTetherSpell();
            SpellBook.Add(SiphonTether);

            GraveTide = new GraveTideSpell();
            SpellBook.Add(GraveTide);

            RotBloom = new RotBloomSpell();
            SpellBook.Add(RotBloom);

            // Must follow spell creation, because the callback writes into SiphonTether, GraveTide
            // and RotBloom. It also replaces the tether constructor's cost of 6 with
            // TetherStartEitr, which is 3 by default.
            Cfg.Live(() =>
            {
                soak.m_ttl = SwampConfig.SoakDuration.Value;
                soak.m_speedModifier = -SwampConfig.SoakSlow.Value;
                SiphonTether.Eitr = SwampConfig.TetherStartEitr.Value;
                GraveTide.Eitr = SwampConfig.TideEitr.Value;
                GraveTide.GrimoireCooldown = SwampConfig.TideCooldown.Value;
                RotBloom.Eitr = SwampConfig.BloomEitr.Value;
                RotBloom.GrimoireCooldown = SwampConfig.BloomCooldown.Value;
            });
        }

        /// <summary>
        /// Returns null for ZDOID.None, before the scene exists, or when no loaded instance or
        /// Character is found. It is the inverse of IdOf.
        /// </summary>
        internal static Character Resolve(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        internal static ZDOID IdOf(Character c)
        {
            // Gives ZDOID.None for a null character, one without a ZNetView, or an invalid view.
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>True when there is nothing solid between the two points.</summary>
        internal static bool Sees(Vector3 from, Vector3 to)
        {
            return !Physics.Linecast(from, to, BlackForestSpells.SolidMask);
        }

        /// <summary>
        /// Stable hashes of the vanilla Poison and Wet status effect names, for looking those
        /// effects up on characters.
        /// </summary>
        internal static readonly int PoisonHash = "Poison".GetStableHashCode();
        internal static readonly int WetHash = "Wet".GetStableHashCode();
    }
}
