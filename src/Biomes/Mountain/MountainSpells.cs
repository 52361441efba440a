/*
 * Sets up the mountain spells and what they spawn: network prefabs for the spirit wolf and the
 * crystal wall, the Gale Step status effect, and three Spell objects added to SpellBook. Cfg.Live
 * callbacks copy the eitr costs, the grimoire cooldowns and the Gale Step duration from
 * MountainConfig into those objects, so MountainConfig.Bind has to run first. The remaining static
 * helpers are shared by the spells: converting between a Character and its ZDOID, checking line of
 * sight, and looking up the piece layer.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    internal static class MountainSpells
    {
        public static GameObject WolfPrefab, WallPrefab;
        public static SpiritHowlSpell SpiritHowl;
        public static CrystalBastionSpell CrystalBastion;
        public static GaleStepSpell GaleStep;
        internal static int GaleHash;

        public static void Register()
        {
            WolfPrefab = SpellFx.EmptyPrefab("MagicSpiritWolf", true);
            // Marked non-persistent so spawned wolves are not saved with the world.
            WolfPrefab.GetComponent<ZNetView>().m_persistent = false;
            // Position and rotation are synced so other clients see the wolf run along its path.
            ZSyncTransform sync = WolfPrefab.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            WolfPrefab.AddComponent<SpiritWolfLook>();
            WolfPrefab.AddComponent<SpiritWolf>();
            PrefabManager.Instance.AddPrefab(WolfPrefab);

            WallPrefab = SpellFx.EmptyPrefab("MagicCrystalBastion", true);
            WallPrefab.GetComponent<ZNetView>().m_persistent = false;
            WallPrefab.AddComponent<CrystalBastionObject>();
            PrefabManager.Instance.AddPrefab(WallPrefab);

            SE_GaleStep gale = ScriptableObject.CreateInstance<SE_GaleStep>();
            gale.name = "SE_MagicGaleStep";
            gale.m_name = "$se_magicgalestep";
            gale.m_tooltip = "$se_magicgalestep_tooltip";
            // Runs through Cfg.Live so that a change to NoFallDamageSeconds updates this status
            // effect's lifetime.
            Cfg.Live(() => { gale.m_ttl = MountainConfig.GaleNoFall.Value; });
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(gale, false));
            // The name hash is kept so the effect can be referred to by hash once registered.
            GaleHash = gale.NameHash();

            SpiritHowl = new SpiritHowlSpell();
            SpellBook.Add(SpiritHowl);
            CrystalBastion = new CrystalBastionSpell();
            SpellBook.Add(CrystalBastion);
            GaleStep = new GaleStepSpell();
            SpellBook.Add(GaleStep);

            Cfg.Live(() =>
            {
                SpiritHowl.Eitr = MountainConfig.HowlEitr.Value;
                SpiritHowl.GrimoireCooldown = MountainConfig.HowlCooldown.Value;
                CrystalBastion.Eitr = MountainConfig.WallEitr.Value;
                CrystalBastion.GrimoireCooldown = MountainConfig.WallCooldown.Value;
                GaleStep.Eitr = MountainConfig.GaleEitr.Value;
                GaleStep.GrimoireCooldown = MountainConfig.GaleCooldown.Value;
            });
        }

        internal static Character Resolve(ZDOID id)
        {
            // Returns null for an empty id, or when there is no ZNetScene, for example outside a
            // loaded world.
            if (id == ZDOID.None || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject g = ZNetScene.instance.FindInstance(id);
            return g != null ? g.GetComponent<Character>() : null;
        }

        internal static ZDOID IdOf(Character c)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            // Returns ZDOID.None for a null character, a missing ZNetView or an invalid one. It is
            // the inverse of Resolve.
            return nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>
        /// True only when no collider in BlackForestSpells.SolidMask lies on the straight line
        /// between the two points.
        /// </summary>
        internal static bool Sees(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, BlackForestSpells.SolidMask);

        private static int _pieceLayer = -1;

        internal static int PieceLayer
        {
            get
            {
                // -1 marks the index as not yet looked up. If "piece" does not exist, NameToLayer
                // returns -1 and the code falls back to layer 0, so the lookup happens only once.
                if (_pieceLayer < 0)
                {
                    _pieceLayer = LayerMask.NameToLayer("piece");
                    if (_pieceLayer < 0)
                    {
                        _pieceLayer = 0;
                    }
                }
                return _pieceLayer;
            }
        }
    }
}
