/*
 * Adds the Plains tier of magic gear to the game through Jotunn: a glowing crystal that fuling
 * shamans drop, a one-handed needle wand, a two-spell staff, a three-piece robe set with a set
 * bonus, a food, and a fifth grimoire tier with two spell pages. Register runs each step once, in
 * order. The effect and crystal steps fill the static SetBonus, Sunlit and SunglassPrefab fields
 * that later steps read. Every item is cloned from a vanilla prefab and given a custom model where
 * one exists, or a tinted placeholder where not. Config-dependent numbers are written inside
 * closures handed to Cfg.Live rather than set once at clone time.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using TelneNia.Fx;
using TelneNia.Grimoire;
using TelneNia.Items;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Plains
{
    internal static class Plains
    {
        /// <summary>
        /// Prefab names of the new items. Sunglass is also an ingredient name in every recipe in
        /// this class, so renaming it changes all of them at once.
        /// </summary>
        public const string Sunglass = "MagicSunglass";
        public const string Wand = "MagicSquitoneedleWand";
        public const string Staff = "MagicKingbrandStaff";
        public const string Tart = "MagicCloudberrySunTart";
        public const string Hood = "MagicSunscorchedHood";
        public const string Robe = "MagicSunscorchedRobe";
        public const string Leggings = "MagicSunscorchedLeggings";
        public const string PagePitchGeyser = "MagicPagePitchGeyser";
        public const string PageKingbrand = "MagicPageKingbrand";
        public const string SetName = "MagicSetSunscorched";

        /// <summary>
        /// Bone names handed to BodyHide when the robe gets a skinned model; HideLegs plays the
        /// same role for the leggings.
        /// </summary>
        private static readonly string[] HideChest = { "LeftForeArm", "RightForeArm" };
        private static readonly string[] HideLegs = { "Hips" };

        /// <summary>
        /// Set in RegisterEffects and read by RegisterArmor both as the set status effect and as
        /// the target of the icon fallback.
        /// </summary>
        internal static SE_Sunsworn SetBonus;
        internal static SE_Stats Sunlit;
        /// <summary>
        /// Assigned only after the crystal clone succeeds, so it stays null if that clone returns
        /// null.
        /// </summary>
        internal static GameObject SunglassPrefab;

        internal static readonly Color GlassColor = new Color(1f, 0.74f, 0.3f);
        internal static readonly Color SunGlow = new Color(1f, 0.7f, 0.28f);

        internal static readonly Color TarBlack = new Color(0.12f, 0.11f, 0.1f);
        internal static readonly Color BlackMetal = new Color(0.22f, 0.21f, 0.2f);

        /// <summary>
        /// Read only on the vanilla-visuals path of RegisterArmor, where the pieces keep a vanilla
        /// mesh and are repainted with these colours.
        /// </summary>
        internal static readonly VanillaRecolor.Palette VanillaPalette = new VanillaRecolor.Palette
        {
            Name = "sunscorched_v",
            ClothDark = new Color(0.62f, 0.5f, 0.3f),
            ClothLight = new Color(0.95f, 0.88f, 0.7f),
            SecDark = new Color(0.07f, 0.06f, 0.05f),
            SecLight = new Color(0.25f, 0.2f, 0.15f),
            TrimDark = new Color(0.6f, 0.4f, 0.1f),
            TrimLight = new Color(1f, 0.8f, 0.4f),
            Metal = new Color(0.13f, 0.12f, 0.11f),
            Accent = new Color(1f, 0.62f, 0.15f),
            Glow = SunGlow
        };

        /// <summary>
        /// Order matters. Config is bound first because every later step reads PlainsConfig.
        /// RegisterEffects must precede RegisterArmor and RegisterFood, which copy SetBonus and
        /// Sunlit into item data and would store null otherwise. RegisterCrystal precedes the
        /// recipes that list Sunglass.
        /// </summary>
        public static void Register()
        {
            PlainsConfig.Bind();
            PlainsTranslations.Register();
            PlainsFx.Define();
            RegisterEffects();
            RegisterCrystal();
            PlainsSpells.Register();
            RegisterWand();
            RegisterStaff();
            RegisterArmor();
            RegisterFood();
            RegisterGrimoire();
            Sunsworn.Hook();
        }

        // ---------------------------------------------------------- //

        private static void RegisterEffects()
        {
            // The aura and burst prefabs are added only when AuraVisible is on. Otherwise the list
            // stays empty and the effect is built with an empty start-effect array.
            SetBonus = ItemKit.MakeEffect<SE_Sunsworn>("MagicSunsworn", se =>
            {
                List<GameObject> fx = new List<GameObject>();
                if (PlainsConfig.AuraVisible.Value)
                {
                    fx.Add(SpellFx.LocalEffectPrefab("MagicFx_SunswornAura", "vfx_sunsworn_aura",
                        "sfx_sunsworn_aura", 0f, -1f));
                    fx.Add(SpellFx.LocalEffectPrefab("MagicFx_SunswornBurst", "vfx_sunsworn_burst",
                        "sfx_sunsworn_burst", 2.5f, 0.6f));
                }

                se.m_startEffects = SpellFx.Effects(fx.ToArray());
            });

            Sunlit = ItemKit.MakeEffect<SE_Stats>("MagicSunlit");
            // Each regen setting is a bonus fraction added to 1. For example, SetEitrRegen 0.25
            // gives a multiplier of 1.25, and 0 leaves regen unchanged.
            Cfg.Live(() =>
            {
                SetBonus.m_eitrRegenMultiplier = 1f + PlainsConfig.SetEitrRegen.Value;
                Sunlit.m_ttl = PlainsConfig.SunlitDuration.Value;
                Sunlit.m_eitrRegenMultiplier = 1f + PlainsConfig.SunlitEitrRegen.Value;
            });
        }

        private static void RegisterCrystal()
        {
            // Cloned from the vanilla Crystal, with no station, a level of 0 and no requirements
            // passed. The shared-data lambda sets stacking, weight and sale value.
            CustomItem c = ItemKit.Clone(Sunglass, "Crystal", null, 0, null,
                s =>
                {
                    s.m_maxStackSize = 50;
                    s.m_weight = 0.5f;
                    s.m_value = 0;
                    s.m_teleportable = true;
                });
            // A failed clone ends the whole step, so no model, icon or shaman drop is set up.
            if (c == null) return;

            ModelSwap.Matte.Add("itm_sunglass");
            // ApplyRigid returns false when the custom model can't be applied; the cloned crystal
            // is then only tinted amber.
            if (!ModelSwap.ApplyRigid(c.ItemPrefab, "itm_sunglass",
                    new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true,
                        Emission = 2f }))
            {
                Placeholder.Tint(c.ItemPrefab.transform, GlassColor, SunGlow, 1.2f);
            }
            ModelSwap.SetIcon(c.ItemDrop, "itm_sunglass");
            ItemKit.Add(c);
            SunglassPrefab = c.ItemPrefab;

            // The drop is added to the vanilla shaman prefab's own drop list. If that prefab or
            // its CharacterDrop is missing, the item still exists but has no drop source here.
            GameObject shaman = SpellFx.Vanilla("GoblinShaman");
            CharacterDrop drops = shaman != null ? shaman.GetComponent<CharacterDrop>() : null;
            if (drops == null)
            {
                Log.Warn("Plains: the fuling shaman's drop table was not found, no Sunglass from shamans");
                return;
            }

            // The same Drop object sits in the shaman's list and is captured by the closure below,
            // so its writes change that entry in place.
            CharacterDrop.Drop drop = new CharacterDrop.Drop { m_prefab = c.ItemPrefab, m_levelMultiplier = true };
            drops.m_drops.Add(drop);
            Cfg.Live(() =>
            {
                drop.m_chance = PlainsConfig.ShamanChance.Value;
                drop.m_amountMin = PlainsConfig.ShamanMin.Value;
                // Max keeps the upper bound at or above the lower one. For example, min 2 with max
                // 1 gives an amount range of 2 to 2.
                drop.m_amountMax = Mathf.Max(PlainsConfig.ShamanMin.Value, PlainsConfig.ShamanMax.Value);
            });
        }

        private static void RegisterWand()
        {
            // The recipe is read from its own config section, with the Forge at level 3 as the
            // default station.
            Cfg.RecipeCfg r = Cfg.Recipe("Plains.SquitoneedleWand.Recipe", CraftingStations.Forge, 3,
                new[] { ItemKit.R("BlackMetal", 4, 2), ItemKit.R("Needle", 6, 3),                ItemKit.R("LinenThread", 2, 1), ItemKit.R(Sunglass, 3, 2) });

            // Cloned from the fire staff so it keeps staff behaviour, then turned into a
            // one-handed elemental weapon.
            CustomItem w = ItemKit.Clone(Wand, "StaffFireball", r.Station, r.Level.Value, r.Requirements,
                s =>
                {
                    s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                    s.m_skillType = Skills.SkillType.ElementalMagic;
                    s.m_weight = 1f;
                    s.m_maxQuality = 4;
                    s.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = 2f };
                    s.m_attackForce = 0f;
                    s.m_maxDurability = 350f;
                    s.m_durabilityPerLevel = 50f;
                    s.m_useDurabilityDrain = 1f;
                    // `attack` is the same object as s.m_attack, so these writes change the clone's
                    // primary attack directly. Type None and a null projectile stop the base
                    // staff's fireball from firing.
                    Attack attack = s.m_attack;
                    attack.m_attackType = Attack.AttackType.None;
                    attack.m_attackProjectile = null;
                    attack.m_speedFactor = 0.7f;
                    attack.m_raiseSkillAmount = 0f;
                    // A secondary attack object is created if the base has none, and its animation
                    // is cleared.
                    s.m_secondaryAttack = s.m_secondaryAttack ?? new Attack();
                    s.m_secondaryAttack.m_attackAnimation = "";
                });
            if (w == null) return;

            Cfg.BindRecipe(w, r);
            // Captured for the closure. The wand's pierce and poison damage come from config, and
            // its eitr cost is copied from the NeedleVolley spell, so the two stay in step.
            ItemDrop.ItemData.SharedData shared = w.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                shared.m_damages = new HitData.DamageTypes
                {
                    m_pierce = PlainsConfig.NeedlePierce.Value,
                    m_poison = PlainsConfig.NeedlePoison.Value
                };
                shared.m_attack.m_attackEitr = PlainsSpells.NeedleVolley.Eitr;
            });

            Meadows.Meadows.StripStaffFx(w.ItemPrefab);
            ModelSwap.Matte.Add("wpn_squitoneedlewand");
            if (ModelSwap.ApplyRigid(w.ItemPrefab, "wpn_squitoneedlewand",
                new ModelSwap.Rigid { Emission = 2f }))
            {
                TipLight(w.ItemPrefab, "wpn_squitoneedlewand", SunGlow, 1.4f, 0.6f);
            }
            else
            {
                // Placeholder path: every direct child of attach shrinks to 45% of its size before
                // the tint and tip light are added.
                Transform a = w.ItemPrefab.transform.Find("attach");
                if (a != null)
                {
                    foreach (Transform t in a)
                    {
                        t.localScale *= 0.45f;
                    }
                    Placeholder.Tint(a, BlackMetal, SunGlow, 0.5f);
                    Placeholder.AddLight(a, SunGlow, 1.4f, 0.6f, Placeholder.TopOf(a));
                }
            }
            ModelSwap.SetIcon(w.ItemDrop, "wpn_squitoneedlewand");
            Meadows.Meadows.WeaponFx(w, "wpn_squitoneedlewand", "vfx_squitoneedle_tip_idle",
                "vfx_squitoneedle_equip", "sfx_squitoneedle_equip");

            // The spell binding is keyed by shared.m_name, the name the clone ended up with, not
            // by the prefab name.
            SpellBook.MarkWand(shared.m_name);
            SpellBook.Bind(shared.m_name, PlainsSpells.NeedleVolley.Id);
            // Keyed by the prefab name. The vanilla staff clip is swapped for the wand clip, with
            // TriggerTime 0.42.
            WeaponAnimations.Register(Wand,
                new WeaponAnimations.Swap
                {
                    VanillaClip = "Fireball Staff Attacks (1)", OurClip = "anim_wand_brambledart", TriggerTime = 0.42f
                });
            ItemKit.Add(w);
        }

        // attach/<stem>_tip.txt names the light's position; without it the light sits on top of the attach.
        private static void TipLight(GameObject prefab, string stem, Color color, float range, float intensity)
        {
            Transform attach = prefab.transform.Find("attach");
            if (attach == null || !Meadows.MeadowsConfig.WeaponGlow.Value) return;

            Vector3 p = EmbeddedAssets.ReadVector(stem + "_tip.txt") ?? Placeholder.TopOf(attach);
            Placeholder.AddLight(attach, color, range, intensity, p);
        }

        private static void RegisterStaff()
        {
            // Fallback animation name, replaced by the vanilla shield staff's attack animation
            // when that prefab exists and has a non-empty one.
            string shieldAnim = "staff_fireball";
            GameObject shieldStaff = SpellFx.Vanilla("StaffShield");
            ItemDrop shield = shieldStaff != null ? shieldStaff.GetComponent<ItemDrop>() : null;
            if (shield != null && !string.IsNullOrEmpty(shield.m_itemData.m_shared.m_attack.m_attackAnimation))
            {
                shieldAnim = shield.m_itemData.m_shared.m_attack.m_attackAnimation;
            }

            Cfg.RecipeCfg r = Cfg.Recipe("Plains.KingbrandStaff.Recipe", CraftingStations.Forge, 3,
                new[] { ItemKit.R("BlackMetal", 10, 5),  ItemKit.R("Tar", 6, 3),  ItemKit.R("GoblinTotem", 2, 1), ItemKit.R(Sunglass, 8, 4) });

            CustomItem staff = ItemKit.Clone(Staff, "StaffFireball", r.Station, r.Level.Value, r.Requirements,
                            s =>
                            {
                                s.m_skillType = Skills.SkillType.ElementalMagic;
                                s.m_weight = 3f;
                                s.m_maxQuality = 4;
                                s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 4f };
                                s.m_maxDurability = 350f;
                                s.m_durabilityPerLevel = 50f;
                                Attack a = s.m_attack;
                                a.m_attackType = Attack.AttackType.None;
                                a.m_attackProjectile = null;
                                a.m_attackEitr = PlainsSpells.PitchGeyser.Eitr;
                                a.m_speedFactor = 0.4f;
                                a.m_raiseSkillAmount = 0f;
                                // The clone is made after the primary is edited, so the secondary
                                // inherits type None, no projectile and speed 0.4. Only its
                                // animation and eitr cost are then replaced.
                                Attack secondary = a.Clone();
                                secondary.m_attackAnimation = shieldAnim;
                                secondary.m_attackEitr = PlainsSpells.Kingbrand.Eitr;
                                s.m_secondaryAttack = secondary;
                            });
            if (staff == null) return;

            Cfg.BindRecipe(staff, r);
            ItemDrop.ItemData.SharedData shared = staff.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                shared.m_damages = new HitData.DamageTypes { m_blunt = PlainsConfig.StaffBlunt.Value };
                shared.m_attack.m_attackEitr = PlainsSpells.PitchGeyser.Eitr;
                // Guards the secondary in case the item data holds none when the closure runs.
                if (shared.m_secondaryAttack != null)
                {
                    shared.m_secondaryAttack.m_attackEitr = PlainsSpells.Kingbrand.Eitr;
                }
            });

            Meadows.Meadows.StripStaffFx(staff.ItemPrefab);
            ModelSwap.Matte.Add("wpn_kingbrandstaff");
            if (ModelSwap.ApplyRigid(staff.ItemPrefab, "wpn_kingbrandstaff",
                new ModelSwap.Rigid { Emission = 2.2f }))
            {
                TipLight(staff.ItemPrefab, "wpn_kingbrandstaff", SunGlow, 2.2f, 0.9f);
            }
            else
            {
                Transform a = staff.ItemPrefab.transform.Find("attach");
                if (a != null)
                {
                    Placeholder.Tint(a, TarBlack, SunGlow, 0.7f);
                    Placeholder.AddLight(a, SunGlow, 2.2f, 0.9f, Placeholder.TopOf(a));
                }
            }
            ModelSwap.SetIcon(staff.ItemDrop, "wpn_kingbrandstaff");
            Meadows.Meadows.WeaponFx(staff, "wpn_kingbrandstaff", "vfx_kingbrand_tip_idle",
                "vfx_kingbrand_equip", "sfx_kingbrand_equip");
            // The spell ids are given in the same order as the primary and secondary eitr costs
            // set above, PitchGeyser then Kingbrand.
            SpellBook.Bind(shared.m_name, PlainsSpells.PitchGeyser.Id, PlainsSpells.Kingbrand.Id);
            ItemKit.Add(staff);
        }

        // ---------------------------------------------------------- //
        // One table for the hood, the robe and the leggings, so the three can't drift apart.
        // `Look` is the piece it takes the silhouette off when it paints over vanilla gear.

        private class Piece
        {
            /// <summary>
            /// Base is the clone source normally. PlaceholderBase replaces it when vanilla visuals
            /// are off and no custom model exists. Look is passed unchanged to ArmorVisuals.Apply;
            /// the leggings give two names joined by "|".
            /// </summary>
            public string Prefab;
            public string Base;
            public string PlaceholderBase;
            public string Stem;
            public string Section;
            public string Look;
            public bool Helmet;
            public ConfigEntry<float> Armor;
            public float Weight;
            public RequirementConfig[] Recipe;
        }

        private static void RegisterArmor()
        {
            // True keeps vanilla meshes recoloured with VanillaPalette. False tries the custom
            // models, with recolour as the fallback.
            bool vanilla = ArmorVisuals.UseVanilla("Sunscorched", true,
                "mage hood, mage robe, Ashlands mage boots");

            // Set once any piece takes the custom-model path; the cloth sim for robe and hood is
            // registered only then.
            bool refit = false;
            Piece[] pieces =
            {
                new Piece
                {
                    Prefab = Hood, Base = "HelmetLeather", PlaceholderBase = "HelmetMage", Look = "HelmetMage",
                    Stem = "arm_sunscorchedhood", Section = "Plains.SunscorchedHood.Recipe", Helmet = true,
                    Armor = PlainsConfig.HoodArmor, Weight = 2f,
                    Recipe = new[] { ItemKit.R("LinenThread", 10, 5), ItemKit.R("LoxPelt", 2, 1), ItemKit.R("BlackMetal", 2, 1), ItemKit.R(Sunglass, 2, 1) }
                },

                new Piece
                {
                    Prefab = Robe, Base = "ArmorTrollLeatherChest", PlaceholderBase = "ArmorMageChest",
                    Look = "ArmorMageChest",
                    Stem = "arm_sunscorchedrobe", Section = "Plains.SunscorchedRobe.Recipe",
                    Armor = PlainsConfig.RobeArmor, Weight = 6f,
                    Recipe = new[] { ItemKit.R("LinenThread", 20, 10), ItemKit.R("LoxPelt", 4, 2), ItemKit.R("BlackMetal", 4, 2), ItemKit.R(Sunglass, 3, 1) }
                },

                new Piece
                {
                    Prefab = Leggings, Base = "ArmorIronLegs", PlaceholderBase = "ArmorMageLegs",
                    Look = "ArmorMageLegs_Ashlands|ArmorMageLegs",
                    Stem = "arm_sunscorchedleggings", Section = "Plains.SunscorchedLeggings.Recipe",
                    Armor = PlainsConfig.LeggingsArmor, Weight = 6f,
                    Recipe = new[] { ItemKit.R("LinenThread", 15, 8),  ItemKit.R("LoxPelt", 3, 2), ItemKit.R("BlackMetal", 3, 2), ItemKit.R(Sunglass, 2, 1) }
                }
            };

            Sprite icon = null;
            foreach (Piece p in pieces)
            {
                // Hoods use rigid models and the other pieces skinned ones. The check decides the
                // clone base before cloning.
                bool alive = p.Helmet ? ModelSwap.HasRigid(p.Stem) : ModelSwap.HasSkinned(p.Stem);
                // For example, with vanilla off, no robe model and ArmorMageChest present, the
                // robe clones ArmorMageChest. In any other case it clones ArmorTrollLeatherChest.
                string baseName = !vanilla && !alive && SpellFx.Vanilla(p.PlaceholderBase) != null
                    ? p.PlaceholderBase
                    : p.Base;

                Cfg.RecipeCfg r = Cfg.Recipe(p.Section, CraftingStations.Forge, 3, p.Recipe);
                CustomItem piece = ItemKit.Clone(p.Prefab, baseName, r.Station, r.Level.Value, r.Requirements,
                    s =>
                    {
                        s.m_weight = p.Weight;
                        s.m_maxQuality = 4;
                        s.m_movementModifier = 0f;
                        s.m_damageModifiers = ItemKit.NoMods();
                        s.m_equipStatusEffect = null;
                        s.m_setName = SetName;
                        s.m_setSize = pieces.Length;                       // the full three-piece set
                        s.m_setStatusEffect = SetBonus;
                    });
                if (piece == null) continue;

                Cfg.BindRecipe(piece, r);
                ItemDrop.ItemData.SharedData shared = piece.ItemDrop.m_itemData.m_shared;
                // Per-piece copy read by the closure, so each closure writes its own piece's armor
                // value.
                Piece fitting = p;
                Cfg.Live(() =>
                {
                    shared.m_armor = fitting.Armor.Value;
                    // Helmets get half the per-level armor. ArmorPerLevel 2 gives the hood 1 per
                    // level and the robe and leggings 2.
                    shared.m_armorPerLevel = PlainsConfig.ArmorPerLevel.Value * (fitting.Helmet ? 0.5f : 1f);
                    shared.m_eitrRegenModifier = PlainsConfig.PieceEitrRegen.Value;
                    shared.m_movementModifier = PlainsConfig.MovementModifier.Value;
                });
                ModelSwap.Matte.Add(p.Stem);

                if (vanilla)
                {
                    ArmorVisuals.Apply(piece, p.Look, VanillaPalette, p.Helmet, "keeping its base piece's look");
                    // The first piece that has an icon supplies the set-bonus icon fallback used
                    // after the loop.
                    if (icon == null && shared.m_icons.Length > 0) icon = shared.m_icons[0];
                    ItemKit.Add(piece);
                    continue;
                }

                refit = true;

                bool modelled;
                if (p.Helmet)
                {
                    modelled = ModelSwap.HasRigid(p.Stem) &&
                               ModelSwap.ApplyRigid(piece.ItemPrefab, p.Stem, new ModelSwap.Rigid { Emission = 1.5f });
                }
                else if (ModelSwap.HasSkinned(p.Stem))
                {
                    // Only the robe can get the alternate "_w" stem, and only when cloth is off
                    // and that skinned asset exists. Every other piece passes null.
                    modelled = ModelSwap.ApplySkinned(piece.ItemPrefab, p.Stem, 1.5f,
                        p.Prefab == Robe && !ClothOn && EmbeddedAssets.Exists(p.Stem + "_w_skin.ymsh.gz")
                            ? p.Stem + "_w"
                            : null);
                }
                else
                {
                    modelled = false;
                }

                if (modelled && !p.Helmet)
                {
                    // A successful skinned model gets a body-paint material, and the bones covered
                    // by the new mesh are registered for hiding: hips for the leggings, forearms
                    // for the robe.
                    shared.m_armorMaterial = CleanArmor.BodyPaint(p.Stem, p.Prefab == Leggings);
                    if (p.Prefab == Leggings)
                    {
                        BodyHide.RegisterLegs(p.Prefab, HideLegs, 0.5f);
                    }
                    else
                    {
                        BodyHide.RegisterChest(p.Prefab, HideChest, 0.5f);
                    }
                }

                // Unmodelled pieces are recoloured, and a recoloured icon is made when no custom
                // icon could be set.
                if (!modelled) SunRecolor.Apply(piece);
                if (!ModelSwap.SetIcon(piece.ItemDrop, p.Stem)) SunRecolor.Icon(piece);

                if (icon == null && shared.m_icons.Length > 0) icon = shared.m_icons[0];
                ItemKit.Add(piece);
            }

            // An icon already set on the effect is kept; otherwise it falls back to the first
            // piece icon, which can also be null.
            if (SetBonus.m_icon == null) SetBonus.m_icon = icon;
            if (!refit) return;

            // ClothOn is read again here for each registration, because it is a computed property.
            ArmorCloth.Register("MagicSunscorchedRobe_skin",
                CleanArmor.RobeSkirt("arm_sunscorchedrobe_cloth.gz", 1.7f, 0.185f, 0.11f, true, 0.075f, 0.012f,
                    CleanArmor.MageTune(-1f)), ClothOn);
            ArmorCloth.Register("MagicSunscorchedHood_mesh",
                CleanArmor.RobeHood("arm_sunscorchedhood_cloth.gz", 0.4f, 0.035f, 0.16f), ClothOn);
        }

        /// <summary>
        /// Each read calls RobeCloth again; no value is cached.
        /// </summary>
        private static bool ClothOn =>
            CleanArmor.RobeCloth("Plains.SunscorchedVestments", "Sunscorched", "robe skirt, tassels, pouch and hood cape");

        // ---------------------------------------------------------- //

        private static void RegisterFood()
        {
            // Cauldron recipe at level 3, kept in its own config section like the gear recipes.
            Cfg.RecipeCfg r = Cfg.Recipe("Plains.CloudberrySunTart.Recipe", CraftingStations.Cauldron, 3,
                new[] { ItemKit.R("BarleyFlour", 2, 0),  ItemKit.R("Cloudberry", 4, 0),  ItemKit.R("ChickenEgg", 1, 0),  ItemKit.R(Sunglass, 1, 0) }, false);

            CustomItem tart = ItemKit.Clone(Tart, "LoxPie", r.Station, r.Level.Value, r.Requirements,
                s =>
                {
                    s.m_consumeStatusEffect = Sunlit;   // the eitr rate is Sunlit's too
                    s.m_maxStackSize = 10;
                    s.m_weight = 1f;
                });
            if (tart == null) return;

            Cfg.BindRecipe(tart, r);
            ItemDrop.ItemData.SharedData shared = tart.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                shared.m_food = PlainsConfig.TartHealth.Value;
                shared.m_foodStamina = PlainsConfig.TartStamina.Value;
                // The eitr setting goes through Balance.FoodEitr instead of being written raw,
                // unlike health and stamina.
                shared.m_foodEitr = Spells.Balance.FoodEitr(PlainsConfig.TartEitr.Value);
                shared.m_foodBurnTime = PlainsConfig.TartDuration.Value;
                shared.m_foodRegen = PlainsConfig.TartRegen.Value;
                // The crafted amount is written only when a recipe object exists on the custom
                // item.
                if (tart.Recipe != null && tart.Recipe.Recipe != null)
                {
                    tart.Recipe.Recipe.m_amount = PlainsConfig.TartCraftAmount.Value;
                }
            });

            ModelSwap.Matte.Add("itm_cloudberrysuntart");
            // No custom model means the cloned pie is tinted a pale gold with a faint glow.
            if (!ModelSwap.ApplyRigid(tart.ItemPrefab, "itm_cloudberrysuntart", new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 1.5f }))
            {
                Placeholder.Tint(tart.ItemPrefab.transform, new Color(1f, 0.82f, 0.5f), SunGlow, 0.25f);
            }
            ModelSwap.SetIcon(tart.ItemDrop, "itm_cloudberrysuntart");

            ItemKit.Add(tart);
        }

        // ---------------------------------------------------------- //

        private static void RegisterGrimoire()
        {
            // Tier 5 grimoire, crafted at a level-5 workbench with the goblin king trophy among
            // its costs.
            Cfg.RecipeCfg r5 = Cfg.Recipe("Grimoire.Tier5.Recipe", CraftingStations.Workbench, 5,
                new[] { ItemKit.R("TrophyGoblinKing", 1, 0), ItemKit.R(Sunglass, 10, 0),  ItemKit.R("LoxPelt", 4, 0), ItemKit.R("BlackMetal", 4, 0) }, false);

            ModelSwap.Matte.Add("itm_grimoire5");
            GrimoireBook.Tier tier = new GrimoireBook.Tier
            {
                Prefab = GrimoireBook.Tier5,
                Stem = "itm_grimoire5",
                Level = 5,
                PassiveText = "$magic_grimoire5_passive",
                Station = r5.Station,
                StationLevel = r5.Level.Value,
                Recipe = r5.Requirements,
                OnRegistered = book => Cfg.BindRecipe(book, r5)
            };
            // The tier is added before the closure runs. The closure then writes slots, regen and
            // refund values onto the same Tier object and calls ApplyTier so the registered book
            // picks them up. OnRegistered binds the recipe once the book item exists.
            GrimoireBook.AddTier(tier);
            Cfg.Live(() =>
            {
                tier.Slots = PlainsConfig.Tier5Slots.Value;
                tier.EitrRegen = PlainsConfig.Tier5EitrRegen.Value;
                tier.RefundChance = PlainsConfig.Tier5RefundChance.Value;
                tier.RefundShare = PlainsConfig.Tier5RefundShare.Value;
                GrimoireBook.ApplyTier(tier);
            });

            // Each page ties one staff spell id to a craftable page with its own recipe section
            // and icon file.
            Page(PagePitchGeyser, PlainsSpells.PitchGeyser.Id, "Plains.PagePitchGeyser.Recipe",
                new[] { ItemKit.R(Sunglass, 3, 0), ItemKit.R("Tar", 4, 0),                ItemKit.R("BlackMetal", 1, 0) },
                "itm_pagepitchgeyser_icon.png");
            Page(PageKingbrand, PlainsSpells.Kingbrand.Id, "Plains.PageKingbrand.Recipe",
                new[] { ItemKit.R(Sunglass, 3, 0), ItemKit.R("GoblinTotem", 1, 0), ItemKit.R("TrophyGoblinShaman", 1, 0) },
                "itm_pagekingbrand_icon.png");
        }

        /// <summary>
        /// Shared by both pages: the recipe is a level-5 workbench recipe from the given section,
        /// and it is bound to the page item AddPage returns.
        /// </summary>
        private static void Page(string prefab, string spell, string section, RequirementConfig[] recipe, string icon)
        {
            Cfg.RecipeCfg r = Cfg.Recipe(section, CraftingStations.Workbench, 5, recipe, false);
            CustomItem page = GrimoireBook.AddPage(prefab, spell, r.Station, r.Level.Value, r.Requirements, icon);
            Cfg.BindRecipe(page, r);
        }
    }
}
