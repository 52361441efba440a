/*
 * Registers a set of swamp items: a crafting crystal, a blood-magic wand, a two-spell staff, a
 * three-piece armour set with a poison-resist set bonus, a cauldron brew that grants a timed buff,
 * a third grimoire tier and two spell pages. Register runs these steps in a fixed order. Config
 * and effects come first, then each item is cloned from a base prefab, given a configurable
 * recipe, and reskinned from an embedded mesh or tinted as a placeholder when no mesh fits.
 * Config-driven numbers are written inside Cfg.Live callbacks that capture each item's shared
 * data. A Harmony postfix on VisEquipment.AttachArmor switches off extra renderers whenever the
 * set's own skinned meshes are attached.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using TelneNia.Biomes.Meadows;
using TelneNia.Fx;
using TelneNia.Grimoire;
using TelneNia.Items;
using TelneNia.Spells;
using TelneNia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelneNia.Biomes.Swamp
{
    internal static class Swamp
    {
        /// <summary>
        /// Prefab names used across the file; Mireglass also serves as an ingredient name in every
        /// recipe registered here.
        /// </summary>
        public const string Mireglass = "MagicMireglass";
        public const string Wand = "MagicLeechfangWand";
        public const string Staff = "MagicBogtideStaff";
        public const string Brew = "MagicMireTurnipBrew";
        public const string Hood = "MagicMireboundHood";
        public const string Tunic = "MagicMireboundTunic";
        public const string Leggings = "MagicMireboundLeggings";
        /// <summary>
        /// Page prefab names, handed to GrimoireBook.AddPage together with the spell id each page
        /// teaches.
        /// </summary>
        public const string PageGraveTide = "MagicPageGraveTide";
        public const string PageRotBloom = "MagicPageRotBloom";
        /// <summary>
        /// Written to m_setName on all three armour pieces, which together with m_setSize ties them
        /// to SetBonus.
        /// </summary>
        public const string SetName = "MagicSetMirebound";

        /// <summary>
        /// GlassColor and BogGreen are base tints for placeholder models and materials; MireGlow
        /// and BloodGlow are the glow and light colours.
        /// </summary>
        internal static readonly Color GlassColor = new Color(0.42f, 0.62f, 0.38f);
        internal static readonly Color MireGlow = new Color(0.55f, 0.9f, 0.35f);
        internal static readonly Color BloodGlow = new Color(0.85f, 0.08f, 0.06f);
        internal static readonly Color BogGreen = new Color(0.28f, 0.34f, 0.24f);

        /// <summary>
        /// Used only for pieces that borrow a vanilla mage model (the borrowed branch in
        /// RegisterArmor); VanillaPalette is used only on the converted build.
        /// </summary>
        internal static readonly MageRecolor.Palette MagePalette = new MageRecolor.Palette
        {
            Name = "mirebound",
            ClothDark = new Color(0.07f, 0.12f, 0.07f), ClothLight = new Color(0.35f, 0.46f, 0.26f),
            TrimDark = new Color(0.34f, 0.31f, 0.18f), TrimLight = new Color(0.72f, 0.7f, 0.5f),
            Metal = new Color(0.08f, 0.09f, 0.07f),
            Glow = MireGlow,
        };

        // One palette for all three converted pieces.
        internal static readonly VanillaRecolor.Palette VanillaPalette = new VanillaRecolor.Palette
        {
            Name = "mirebound_v",
            ClothDark = new Color(0.05f, 0.09f, 0.05f), ClothLight = new Color(0.30f, 0.40f, 0.22f),
            SecDark = new Color(0.36f, 0.34f, 0.26f), SecLight = new Color(0.78f, 0.76f, 0.64f),
            TrimDark = new Color(0.55f, 0.52f, 0.42f), TrimLight = new Color(0.88f, 0.86f, 0.76f),
            Metal = new Color(0.07f, 0.08f, 0.06f),
            Accent = new Color(0.55f, 0.78f, 0.22f), Glow = MireGlow,
        };

        /// <summary>
        /// Assigned in RegisterEffects and null until then; the armour clones and the brew store
        /// these references, so RegisterEffects must run before them.
        /// </summary>
        internal static SE_Stats SetBonus;
        internal static SE_Stats Leechblood;
        /// <summary>
        /// Set only when the crystal clone succeeds; stays null if the Amber base could not be
        /// cloned.
        /// </summary>
        internal static GameObject MireglassPrefab;

        /// <summary>
        /// SwampConfig is bound first because the later steps read its entries. Effects precede the
        /// armour and the brew, which store SetBonus and Leechblood, and the spells precede the
        /// wand and staff, which read their eitr costs and ids.
        /// </summary>
        public static void Register()
        {
            SwampConfig.Bind();
            SwampTranslations.Register();
            SwampFx.Define();

            RegisterEffects();
            RegisterCrystal();
            SwampSpells.Register();
            RegisterWand();
            RegisterStaff();
            RegisterArmor();
            RegisterFood();
            RegisterGrimoire();
            BogBlooded.Hook();

            SunkenCrypts.ReportMudPiles();
        }

        /// <summary>
        /// Returns the declared overload with the fewest parameters. For example, with Foo() and
        /// Foo(int) it returns Foo(). It returns null when no method has that name or when
        /// reflection throws.
        /// </summary>
        internal static MethodInfo SafeMethod(Type t, string name)
        {
            try
            {
                return t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name)
                        .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            }
            catch { return null; }
        }

        // --- Status effects --------------------------------------------------

        static void RegisterEffects()
        {
            // Starting poison mod for the set bonus; the Cfg.Live callback below replaces the
            // whole list with a config-chosen modifier.
            var resist = new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant };

            SetBonus = ItemKit.MakeEffect<SE_Stats>("MagicMirebound", se =>
            {
                se.m_mods = new List<HitData.DamageModPair> { resist };
                // The aura effect is built only when the config asks for it; otherwise null is
                // passed on to SpellFx.Effects.
                var aura = SwampConfig.AuraVisible.Value
                    ? SpellFx.LocalEffectPrefab("MagicFx_BogBloodedAura", "vfx_bogblooded_aura", null, 0f, 0.2f, true)
                    : null;
                se.m_startEffects = SpellFx.Effects(aura);
            });

            // Leechblood raises the BloodMagic skill by the configured amount; its duration and
            // regen are set in the callback below.
            Leechblood = ItemKit.MakeEffect<SE_Stats>("MagicLeechblood", se =>
            {
                se.m_skillLevel = Skills.SkillType.BloodMagic;
            });

            // All config-driven numbers for both effects are written here, so changing them means
            // changing this callback, not the MakeEffect setup.
            Cfg.Live(() =>
            {
                // Config values are bonuses added to 1. For example, SetEitrRegen 0.3 gives a
                // multiplier of 1.3.
                SetBonus.m_eitrRegenMultiplier = 1f + SwampConfig.SetEitrRegen.Value;
                // A new list is built on each run, so switching PoisonVeryResistant swaps the
                // modifier instead of adding a second entry.
                SetBonus.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair
                    {
                        m_type = HitData.DamageType.Poison,
                        m_modifier = SwampConfig.PoisonVeryResistant.Value ? HitData.DamageModifier.VeryResistant : HitData.DamageModifier.Resistant,
                    },
                };

                Leechblood.m_ttl = SwampConfig.LeechbloodDuration.Value;
                // Same pattern as the set bonus: LeechbloodEitrRegen 0.25 gives 1.25.
                Leechblood.m_eitrRegenMultiplier = 1f + SwampConfig.LeechbloodEitrRegen.Value;
                Leechblood.m_skillLevelModifier = SwampConfig.LeechbloodBlood.Value;
            });
        }

        // --- Material ----------------------------------------------------------

        static void RegisterCrystal()
        {
            // Cloned from the Amber prefab with no station or recipe, so the crystal comes only
            // from other sources. If the clone returns null, nothing else here runs.
            var crystal = ItemKit.Clone(Mireglass, "Amber", null, 0, null, s =>
            {
                s.m_maxStackSize = 50;
                s.m_weight = 0.5f;
                s.m_value = 0;
                s.m_teleportable = true;
            });
            if (crystal == null)
            {
                return;
            }

            ModelSwap.Matte.Add("itm_mireglass");
            // HideAll and ReplaceColliders swap the whole look and collision for the embedded
            // mesh; only if that fails is the base model tinted instead.
            if (!ModelSwap.ApplyRigid(crystal.ItemPrefab, "itm_mireglass",
                    new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 2f }))
            {
                Placeholder.Tint(crystal.ItemPrefab.transform, GlassColor, MireGlow, 1.2f);
            }
            // The icon is set whether the mesh swap succeeded or not.
            ModelSwap.SetIcon(crystal.ItemDrop, "itm_mireglass", null);

            ItemKit.Add(crystal);
            // Stored only after ItemKit.Add, so a failed clone leaves MireglassPrefab null.
            MireglassPrefab = crystal.ItemPrefab;
        }

        // --- Wand ---------------------------------------------------------------

        static void RegisterWand()
        {
            // The recipe is read from its own config section; its station, level and requirements
            // feed the clone, and BindRecipe links the two afterwards.
            var recipe = Cfg.Recipe("Swamp.LeechfangWand.Recipe", CraftingStations.Workbench, 3, new[]
            {
                ItemKit.R("ElderBark", 6, 3),
                ItemKit.R("Bloodbag", 4, 2),
                ItemKit.R(Mireglass, 3, 2),
                ItemKit.R("WitheredBone", 2, 1),
            }, true);

            // Cloned from the fireball staff but turned into a one-handed BloodMagic weapon with
            // four quality levels and durability growing 50 per level.
            var wand = ItemKit.Clone(Wand, "StaffFireball", recipe.Station, recipe.Level.Value, recipe.Requirements, s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                s.m_skillType = Skills.SkillType.BloodMagic;
                s.m_weight = 1f;
                s.m_maxQuality = 4;
                s.m_damagesPerLevel = new HitData.DamageTypes { m_damage = 3f };
                s.m_attackForce = 0f;
                s.m_maxDurability = 250f;
                s.m_durabilityPerLevel = 50f;
                s.m_useDurabilityDrain = 1f;

                // The vanilla attack is emptied (no attack type, no projectile, no skill gain), so
                // the base staff fires nothing and the spell bound below does the work.
                var attack = s.m_attack;
                attack.m_attackType = Attack.AttackType.None;
                attack.m_attackProjectile = null;
                attack.m_speedFactor = 0.6f;
                attack.m_raiseSkillAmount = 0f;
                // The secondary attack is created when the base has none, so later code can set
                // fields on it without a null check.
                s.m_secondaryAttack = s.m_secondaryAttack ?? new Attack();
                s.m_secondaryAttack.m_attackAnimation = "";
            });
            if (wand == null)
            {
                return;
            }

            Cfg.BindRecipe(wand, recipe);
            var shared = wand.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                // Base damage comes from the tether's per-second config value, and the primary
                // attack's eitr cost follows the SiphonTether spell.
                shared.m_damages = new HitData.DamageTypes { m_damage = SwampConfig.TetherDamagePerSecond.Value };
                shared.m_attack.m_attackEitr = SwampSpells.SiphonTether.Eitr;
            });

            // The fireball staff's own effects are stripped before any model is swapped in.
            Meadows.Meadows.StripStaffFx(wand.ItemPrefab);
            ModelSwap.Matte.Add("wpn_leechfangwand");
            // With the embedded mesh in place, a light is added at its tip. Without it, the base
            // model's attach children are shrunk, tinted and lit.
            if (ModelSwap.ApplyRigid(wand.ItemPrefab, "wpn_leechfangwand", new ModelSwap.Rigid { Emission = 2f }))
            {
                TipLight(wand.ItemPrefab, "wpn_leechfangwand", BloodGlow, 1.4f, 0.6f);
            }
            else
            {
                var trunk = wand.ItemPrefab.transform.Find("attach");
                if (trunk != null)
                {
                    foreach (Transform element in trunk)
                    {
                        // Each direct child of attach is scaled to 45%, so a child at scale 1
                        // becomes 0.45.
                        element.localScale *= 0.45f;
                    }

                    Placeholder.Tint(trunk, new Color(0.30f, 0.24f, 0.20f), BloodGlow, 0.6f);
                    Placeholder.AddLight(trunk, BloodGlow, 1.4f, 0.6f, Placeholder.TopOf(trunk));
                }
            }
            ModelSwap.SetIcon(wand.ItemDrop, "wpn_leechfangwand", null);

            Meadows.Meadows.WeaponFx(wand, "wpn_leechfangwand", "vfx_leechfang_tip_idle", "vfx_leechfang_equip", "sfx_leechfang_equip");
            // Marks the item as a wand and binds the Siphon Tether spell to it, keyed by the
            // item's shared name.
            SpellBook.MarkWand(shared.m_name);
            SpellBook.Bind(shared.m_name, SwampSpells.SiphonTether.Id);
            // Replaces the vanilla fireball attack clip with the wand's own clip; TriggerTime is
            // the point in the clip the swap passes on.
            WeaponAnimations.Register(Wand, new WeaponAnimations.Swap
            {
                VanillaClip = "Fireball Staff Attacks (1)",
                OurClip = "anim_wand_brambledart",
                TriggerTime = 0.42f,
            });

            ItemKit.Add(wand);
        }

        /// <summary>
        /// Adds a point light at the weapon tip, and does nothing when the prefab has no attach
        /// child or the WeaponGlow option is off.
        /// </summary>
        static void TipLight(GameObject prefab, string stem, Color color, float range, float intensity)
        {
            var trunk = prefab.transform.Find("attach");
            if (trunk == null || !MeadowsConfig.WeaponGlow.Value)
            {
                return;
            }

            // The tip position is read from an embedded stem_tip.txt vector when present, else
            // taken from the top of the attach bounds.
            var pos = EmbeddedAssets.ReadVector(stem + "_tip.txt") ?? Placeholder.TopOf(trunk);
            Placeholder.AddLight(trunk, color, range, intensity, pos);
        }

        // --- Staff --------------------------------------------------------------

        static void RegisterStaff()
        {
            // Rot Bloom borrows the Shield Staff's attack animation, else the fireball one.
            string shieldAnim = "staff_fireball";
            // Uses the Shield Staff's attack animation only when that prefab exists and its
            // animation name is non-empty; otherwise staff_fireball stays.
            var shield = SpellFx.Vanilla("StaffShield");
            var shieldItem = shield != null ? shield.GetComponent<ItemDrop>() : null;
            if (shieldItem != null && !string.IsNullOrEmpty(shieldItem.m_itemData.m_shared.m_attack.m_attackAnimation))
            {
                shieldAnim = shieldItem.m_itemData.m_shared.m_attack.m_attackAnimation;
            }

            var recipe = Cfg.Recipe("Swamp.BogtideStaff.Recipe", CraftingStations.Workbench, 3, new[]
            {
                ItemKit.R("ElderBark", 10, 5),
                ItemKit.R("WitheredBone", 6, 3),
                ItemKit.R("Ooze", 4, 2),
                ItemKit.R(Mireglass, 8, 4),
            }, true);

            // An ElementalMagic staff whose primary attack spends Grave Tide's eitr and whose
            // secondary spends Rot Bloom's.
            var staff = ItemKit.Clone(Staff, "StaffFireball", recipe.Station, recipe.Level.Value, recipe.Requirements, s =>
            {
                s.m_skillType = Skills.SkillType.ElementalMagic;
                s.m_weight = 2.5f;
                s.m_maxQuality = 4;
                s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 4f };
                s.m_maxDurability = 250f;
                s.m_durabilityPerLevel = 50f;

                var primary = s.m_attack;
                primary.m_attackType = Attack.AttackType.None;
                primary.m_attackProjectile = null;
                primary.m_attackEitr = SwampSpells.GraveTide.Eitr;
                primary.m_speedFactor = 0.4f;
                primary.m_raiseSkillAmount = 0f;

                // Cloned after the primary is stripped, so the secondary inherits the null
                // projectile, no attack type and 0.4 speed factor, and differs only in animation
                // and eitr cost.
                var secondary = primary.Clone();
                secondary.m_attackAnimation = shieldAnim;
                secondary.m_attackEitr = SwampSpells.RotBloom.Eitr;
                s.m_secondaryAttack = secondary;
            });
            if (staff == null)
            {
                return;
            }

            Cfg.BindRecipe(staff, recipe);
            var shared = staff.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                // Blunt damage and both eitr costs are rewritten on each run; the null check
                // covers a clone that ends up without a secondary attack.
                shared.m_damages = new HitData.DamageTypes { m_blunt = SwampConfig.TideBlunt.Value };
                shared.m_attack.m_attackEitr = SwampSpells.GraveTide.Eitr;
                if (shared.m_secondaryAttack != null)
                {
                    shared.m_secondaryAttack.m_attackEitr = SwampSpells.RotBloom.Eitr;
                }
            });

            Meadows.Meadows.StripStaffFx(staff.ItemPrefab);
            ModelSwap.Matte.Add("wpn_bogtidestaff");
            // Same model path as the wand, with a larger, brighter green tip light and no child
            // scaling on the placeholder.
            if (ModelSwap.ApplyRigid(staff.ItemPrefab, "wpn_bogtidestaff", new ModelSwap.Rigid { Emission = 2.2f }))
            {
                TipLight(staff.ItemPrefab, "wpn_bogtidestaff", MireGlow, 2.2f, 0.9f);
            }
            else
            {
                var trunk = staff.ItemPrefab.transform.Find("attach");
                if (trunk != null)
                {
                    Placeholder.Tint(trunk, BogGreen, MireGlow, 0.6f);
                    Placeholder.AddLight(trunk, MireGlow, 2.2f, 0.9f, Placeholder.TopOf(trunk));
                }
            }
            ModelSwap.SetIcon(staff.ItemDrop, "wpn_bogtidestaff", null);

            Meadows.Meadows.WeaponFx(staff, "wpn_bogtidestaff", "vfx_bogtide_tip_idle", "vfx_bogtide_equip", "sfx_bogtide_equip");
            // Binds both spells to the staff by its shared name; unlike the wand it is not marked
            // as a wand.
            SpellBook.Bind(shared.m_name, SwampSpells.GraveTide.Id, SwampSpells.RotBloom.Id);
            ItemKit.Add(staff);
        }

        // --- Armour ------------------------------------------------------------

        class Piece
        {
            /// <summary>
            /// Prefab is the new item's name. Base is the normal vanilla clone source, and
            /// PlaceholderBase is an alternative used when the piece has no mesh of its own.
            /// </summary>
            public string Prefab;
            public string Base;
            public string PlaceholderBase;
            public string Stem;
            /// <summary>
            /// Vanilla item whose armour material is darkened for the placeholder path; null for
            /// the hood, which then keeps its own material.
            /// </summary>
            public string Paint;
            public string Section;
            public string Look;       // vanilla looks to borrow on the converted build, "|"-separated
            public bool Helmet;
            /// <summary>
            /// Live config entry; read in the Cfg.Live callback so each piece's armour follows its
            /// own setting.
            /// </summary>
            public ConfigEntry<float> Armor;
            public float Weight;
            public RequirementConfig[] Recipe;
        }

        /// <summary>
        /// Bone names handed to BodyHide when a fitted body mesh is worn, so these parts of the
        /// body are hidden under the set.
        /// </summary>
        static readonly string[] HideChest = { "LeftForeArm", "RightForeArm" };
        static readonly string[] HideLegs = { "Hips" };

        /// <summary>
        /// Each piece takes one of three looks. On the converted build it keeps a vanilla look
        /// recoloured with VanillaPalette. Without its own mesh it borrows a vanilla mage model
        /// recoloured with MagePalette. Otherwise it uses its own embedded mesh, or a tinted
        /// placeholder if fitting fails.
        /// </summary>
        static void RegisterArmor()
        {
            // The third argument lists the vanilla pieces the converted build borrows its looks
            // from.
            bool converted = ArmorVisuals.UseVanilla("Mirebound", true, "troll-leather hood, Ashlands mage robe, troll-leather trousers");
            bool needsCloth = false;

            var pieces = new[]
            {
                new Piece
                {
                    Prefab = Hood, Base = "HelmetLeather", PlaceholderBase = "HelmetMage",
                    Look = "HelmetTrollLeather|HelmetMage",
                    Stem = "arm_mireboundhood", Section = "Swamp.MireboundHood.Recipe", Helmet = true,
                    Armor = SwampConfig.HoodArmor, Weight = 2f,
                    Recipe = new[] { ItemKit.R("Root", 2, 1), ItemKit.R("Bloodbag", 2, 1), ItemKit.R("Guck", 4, 2), ItemKit.R(Mireglass, 2, 1) },
                },
                new Piece
                {
                    Prefab = Tunic, Base = "ArmorTrollLeatherChest", PlaceholderBase = "ArmorMageChest",
                    Look = "ArmorMageChest_Ashlands|ArmorMageChest",
                    Stem = "arm_mireboundtunic", Paint = "ArmorRootChest",
                    Section = "Swamp.MireboundTunic.Recipe", Armor = SwampConfig.TunicArmor, Weight = 6f,
                    Recipe = new[] { ItemKit.R("Root", 3, 1), ItemKit.R("ElderBark", 6, 3), ItemKit.R("Ooze", 4, 2), ItemKit.R(Mireglass, 3, 1) },
                },
                new Piece
                {
                    Prefab = Leggings, Base = "ArmorIronLegs", PlaceholderBase = "ArmorMageLegs",
                    Look = "ArmorTrollLeatherLegs|ArmorMageLegs",
                    Stem = "arm_mireboundleggings", Paint = "ArmorRootLegs",
                    Section = "Swamp.MireboundLeggings.Recipe", Armor = SwampConfig.LeggingsArmor, Weight = 6f,
                    Recipe = new[] { ItemKit.R("Root", 2, 1), ItemKit.R("ElderBark", 4, 2), ItemKit.R("Guck", 3, 2), ItemKit.R(Mireglass, 2, 1) },
                },
            };

            Sprite firstIcon = null;
            foreach (var piece in pieces)
            {
                // Helmets are checked for a rigid mesh and body pieces for a skinned one, matching
                // how each is applied further down.
                bool meshed = piece.Helmet ? ModelSwap.HasRigid(piece.Stem) : ModelSwap.HasSkinned(piece.Stem);
                // A piece is borrowed only when not converted, it has no mesh of its own, and its
                // PlaceholderBase prefab exists; only then is it cloned from that base instead of
                // Base.
                bool borrowed = !converted && !meshed
                                && piece.PlaceholderBase != null && SpellFx.Vanilla(piece.PlaceholderBase) != null;
                string vanilla = borrowed ? piece.PlaceholderBase : piece.Base;

                var section = Cfg.Recipe(piece.Section, CraftingStations.Workbench, 3, piece.Recipe, true);
                // Every piece shares one set name, and its movement and damage modifiers and equip
                // effect are cleared so only SetBonus applies.
                var armor = ItemKit.Clone(piece.Prefab, vanilla, section.Station, section.Level.Value, section.Requirements, s =>
                {
                    s.m_weight = piece.Weight;
                    s.m_maxQuality = 4;
                    s.m_movementModifier = 0f;
                    s.m_damageModifiers = ItemKit.NoMods();
                    s.m_equipStatusEffect = null;
                    s.m_setName = SetName;
                    // Equal to the three pieces in the array, so all three must be worn for
                    // SetBonus to apply.
                    s.m_setSize = pieces.Length;
                    s.m_setStatusEffect = SetBonus;
                });
                if (armor == null)
                {
                    continue;
                }

                Cfg.BindRecipe(armor, section);
                var shared = armor.ItemDrop.m_itemData.m_shared;
                // The foreach variable is a new one for each pass, so each callback keeps its own
                // piece and shared data.
                Cfg.Live(() =>
                {
                    shared.m_armor = piece.Armor.Value;
                    // Helmets get half the per-level armour. For example, ArmorPerLevel 2 gives a
                    // helmet 1 per level and the tunic and leggings 2.
                    shared.m_armorPerLevel = SwampConfig.ArmorPerLevel.Value * (piece.Helmet ? 0.5f : 1f);
                    shared.m_eitrRegenModifier = SwampConfig.PieceEitrRegen.Value;
                    shared.m_movementModifier = SwampConfig.MovementModifier.Value;
                });
                ModelSwap.Matte.Add(piece.Stem);

                if (converted)
                {
                    ArmorVisuals.Apply(armor, piece.Look, VanillaPalette, piece.Helmet, "keeping its base piece's look");
                }
                else if (borrowed)
                {
                    MageRecolor.Apply(armor, MagePalette);
                    // The mage recolour makes its own icon only when no embedded icon for the stem
                    // is found.
                    if (!ModelSwap.SetIcon(armor.ItemDrop, piece.Stem, null))
                    {
                        MageRecolor.Icon(armor, MagePalette);
                    }
                }
                else
                {
                    // Marks that at least one piece took the own-mesh path, which gates the cloth
                    // registration after the loop.
                    needsCloth = true;
                    bool fitted = false;
                    if (meshed)
                    {
                        // Leggings pass the stem + "_w" mesh variant because RobeClothOn returns
                        // false; other pieces pass null.
                        fitted = piece.Helmet
                            ? ModelSwap.ApplyRigid(armor.ItemPrefab, piece.Stem, new ModelSwap.Rigid { Emission = 1.5f })
                            : ModelSwap.ApplySkinned(armor.ItemPrefab, piece.Stem, 1.5f,
                                piece.Prefab == Leggings && !RobeClothOn ? piece.Stem + "_w" : null);
                    }
                    if (!fitted)
                    {
                        // If the mesh could not be fitted, the piece falls back to a tinted
                        // placeholder. Its material is darkened from its Paint item, or its own
                        // material is kept when Paint is null.
                        ArmorPlaceholder(armor, PaintOf(piece.Paint));
                    }
                    else if (!piece.Helmet)
                    {
                        // A fitted tunic or leggings gets a body paint material in place of the
                        // base armour material; helmets keep theirs.
                        shared.m_armorMaterial = CleanArmor.BodyPaint(piece.Stem, piece.Prefab == Leggings);
                    }
                    // Only fitted body pieces hide bones: leggings hide the hips, the tunic hides
                    // both forearms.
                    if (fitted && !piece.Helmet)
                    {
                        if (piece.Prefab == Leggings)
                        {
                            BodyHide.RegisterLegs(piece.Prefab, HideLegs, 0.5f);
                        }
                        else
                        {
                            BodyHide.RegisterChest(piece.Prefab, HideChest, 0.5f);
                        }
                    }

                    ModelSwap.SetIcon(armor.ItemDrop, piece.Stem, null);
                }

                // Keeps the first piece icon found so the set bonus has one; a failed clone is
                // skipped by the continue above.
                if (firstIcon == null && shared.m_icons.Length != 0)
                {
                    firstIcon = shared.m_icons[0];
                }

                ItemKit.Add(armor);
            }

            // An icon already set on SetBonus is kept.
            if (SetBonus.m_icon == null)
            {
                SetBonus.m_icon = firstIcon;
            }

            // Skipped on the converted build, where no piece wears its own mesh.
            if (needsCloth && ModelSwap.HasSkinned("arm_mireboundleggings"))
            {
                // The cloth skirt is registered under the leggings skin name only when a piece
                // used its own mesh and the leggings mesh exists; RobeClothOn is passed as its
                // last argument.
                ArmorCloth.Register(Leggings + "_skin", CleanArmor.RobeSkirt(
                    "arm_mireboundleggings_cloth.gz", 1.7f, 0.165f, 0.125f,
                    false, 0.075f, 0.012f, CleanArmor.MageTune(0.025f)), RobeClothOn);
            }
        }

        /// <summary>
        /// Returns false, so leggings take the "_w" mesh variant and the cloth registration above
        /// gets false.
        /// </summary>
        static bool RobeClothOn { get { return false; } }

        // --- Body paint ----------------------------------------------------------

        static Texture2D darkMire;

        /// <summary>
        /// Builds the 64×64 repeating grain texture once and caches it in darkMire. Seed 11 makes
        /// the same grain on every run.
        /// </summary>
        static Texture2D DarkMire()
        {
            if (darkMire != null)
            {
                return darkMire;
            }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "mirebound_dark_mire" };
            tex.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color32[64 * 64];
            var rng = new System.Random(11);
            for (int i = 0; i < pixels.Length; i++)
            {
                // grain runs from 0.85 to 1.15, so the red channel ranges from 17 to 23 and stays
                // well inside a byte.
                float grain = 0.85f + 0.3f * (float)rng.NextDouble();
                pixels[i] = new Color32((byte)(20 * grain), (byte)(28 * grain), (byte)(22 * grain), 255);
            }
            tex.SetPixels32(pixels);
            tex.Apply(true);
            darkMire = tex;
            return tex;
        }

        // Replaces the colour with the tiled dark mire texture, keeping the source's alpha.
        static Texture2D DarkOver(Texture src)
        {
            // Null in gives null out. Callers treat null as "keep the original texture", and the
            // catch below returns null in the same way.
            if (src == null)
            {
                return null;
            }
            try
            {
                // Blit rather than GetPixels on the source itself: a read/write-disabled texture
                // cannot be read back, so the copy goes through the GPU.
                int w = src.width, h = src.height;
                // Copies the source through a temporary render target so its pixels can be read;
                // the previous active target is saved and put back afterwards.
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var active = RenderTexture.active;
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_mirebound_dark" };
                copy.wrapMode = src.wrapMode;
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(rt);

                // Only the alpha of the source survives; every pixel's colour is replaced by the
                // tiled grain.
                var pixels = copy.GetPixels32();
                var mire = DarkMire().GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The row and column are each wrapped to 0–63 to tile the grain. For example,
                    // with w = 128 and i = 300 the row is 2 and the column 44, giving mire index 2
                    // × 64 + 44 = 172.
                    var m = mire[(i / w & 63) * 64 + (i % w & 63)];
                    pixels[i] = new Color32(m.r, m.g, m.b, pixels[i].a);
                }
                copy.SetPixels32(pixels);
                copy.Apply(true);
                return copy;
            }
            catch (Exception e)
            {
                Log.Warn("Mirebound body paint: could not darken " + src.name + ", keeping vanilla. " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a matte copy of a vanilla armour material with its chest and legs maps darkened,
        /// or null when the name is null or the prefab, its ItemDrop or its material is missing.
        /// </summary>
        static Material PaintOf(string vanilla)
        {
            if (vanilla == null)
            {
                return null;
            }
            var prefab = SpellFx.Vanilla(vanilla);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var source = item != null ? item.m_itemData.m_shared.m_armorMaterial : null;
            if (source == null)
            {
                return null;
            }

            var paint = new Material(source) { name = source.name + "_mirebound_dark" };
            foreach (string prop in paint.GetTexturePropertyNames())
            {
                string low = prop.ToLowerInvariant();
                // The skip check comes first, so a property such as _LegsBumpMap stays untouched
                // even though it contains "legs".
                if (low.Contains("bump") || low.Contains("normal") || low.Contains("metal") || low.Contains("emis"))
                {
                    // Their shape and their shine are the only thing the base still owns.
                    continue;
                }
                // Only properties with "chest" or "legs" in their name are darkened; any other
                // texture property keeps its source map.
                if (low.Contains("chest") || low.Contains("legs"))
                {
                    var dark = DarkOver(paint.GetTexture(prop));
                    if (dark != null)
                    {
                        paint.SetTexture(prop, dark);
                    }
                }
            }

            // Force an untinted `_Color` so no leftover tint repaints the darkened maps.
            if (paint.HasProperty("_Color"))
            {
                // A white _Color leaves the darkened maps exactly as computed.
                paint.SetColor("_Color", Color.white);
            }
            ModelSwap.MakeMatte(paint);
            return paint;
        }

        /// <summary>
        /// Tints the placeholder model, then gives the item a green, matte copy of either the
        /// supplied paint or its current armour material.
        /// </summary>
        static void ArmorPlaceholder(CustomItem item, Material paint)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            Placeholder.Tint(item.ItemPrefab.transform, BogGreen, MireGlow, 0.15f);

            // When PaintOf returned null, the item's own armour material is copied; if that is
            // null too, the material stays as it is.
            var basis = paint ?? shared.m_armorMaterial;
            if (basis != null)
            {
                var recolor = new Material(basis) { name = basis.name + "_mirebound" };
                if (recolor.HasProperty("_Color"))
                {
                    recolor.SetColor("_Color", BogGreen);
                }
                ModelSwap.MakeMatte(recolor);
                shared.m_armorMaterial = recolor;
            }
        }

        // --- Food ----------------------------------------------------------------

        static void RegisterFood()
        {
            // Cooked at a level-1 cauldron. The clone from TurnipStew keeps its food setup but
            // grants Leechblood when eaten.
            var recipe = Cfg.Recipe("Swamp.MireTurnipBrew.Recipe", CraftingStations.Cauldron, 1, new[]
            {
                ItemKit.R("Turnip", 3),
                ItemKit.R("Ooze", 1),
                ItemKit.R("Bloodbag", 2),
                ItemKit.R(Mireglass, 1),
            }, false);

            var brew = ItemKit.Clone(Brew, "TurnipStew", recipe.Station, recipe.Level.Value, recipe.Requirements, s =>
            {
                s.m_consumeStatusEffect = Leechblood;
                s.m_maxStackSize = 10;
                s.m_weight = 1f;
            });
            if (brew == null)
            {
                return;
            }

            Cfg.BindRecipe(brew, recipe);
            var ds = brew.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                // Food values, including eitr through Balance.FoodEitr and the craft amount, are
                // written on each run; the amount is set only once the recipe object exists.
                ds.m_food = SwampConfig.BrewHealth.Value;
                ds.m_foodStamina = SwampConfig.BrewStamina.Value;
                ds.m_foodEitr = Spells.Balance.FoodEitr(SwampConfig.BrewEitr.Value);
                ds.m_foodBurnTime = SwampConfig.BrewDuration.Value;
                ds.m_foodRegen = SwampConfig.BrewRegen.Value;
                if (brew.Recipe != null && brew.Recipe.Recipe != null)
                {
                    brew.Recipe.Recipe.m_amount = SwampConfig.BrewCraftAmount.Value;
                }
            });

            ModelSwap.Matte.Add("itm_mireturnipbrew");
            // Same whole-model swap as the crystal, with weaker emission and a plainer placeholder
            // tint.
            if (!ModelSwap.ApplyRigid(brew.ItemPrefab, "itm_mireturnipbrew",
                    new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 1.5f }))
            {
                Placeholder.Tint(brew.ItemPrefab.transform, new Color(0.32f, 0.36f, 0.22f), MireGlow, 0.3f);
            }
            ModelSwap.SetIcon(brew.ItemDrop, "itm_mireturnipbrew", null);

            ItemKit.Add(brew);
        }

        // --- Grimoire ---------------------------------------------------------------

        static void RegisterGrimoire()
        {
            // Recipe for the third grimoire tier; its config section lives under Grimoire, not
            // Swamp.
            var tierRecipe = Cfg.Recipe("Grimoire.Tier3.Recipe", CraftingStations.Workbench, 3, new[]
            {
                ItemKit.R("TrophyBonemass", 1),
                ItemKit.R(Mireglass, 10),
                ItemKit.R("ElderBark", 6),
                ItemKit.R("WitheredBone", 4),
            }, false);

            ModelSwap.Matte.Add("itm_grimoire3");

            // The recipe is bound through OnRegistered because the book item is created inside
            // GrimoireBook.AddTier, not here.
            var tier = new GrimoireBook.Tier
            {
                Prefab = GrimoireBook.Tier3,
                Stem = "itm_grimoire3",
                Level = 3,
                PassiveText = "$magic_grimoire3_passive",
                Station = tierRecipe.Station,
                StationLevel = tierRecipe.Level.Value,
                Recipe = tierRecipe.Requirements,
                OnRegistered = book => Cfg.BindRecipe(book, tierRecipe),
            };
            GrimoireBook.AddTier(tier);

            // Slots, eitr regen and kill-heal values are copied onto the tier object, then
            // ApplyTier pushes them out.
            Cfg.Live(() =>
            {
                tier.Slots = SwampConfig.Tier3Slots.Value;
                tier.EitrRegen = SwampConfig.Tier3EitrRegen.Value;
                tier.KillHeal = SwampConfig.Tier3KillHeal.Value;
                tier.KillHealFraction = SwampConfig.Tier3KillHealFraction.Value;
                GrimoireBook.ApplyTier(tier);
            });

            // Each page teaches one staff spell and uses an embedded PNG as its icon.
            Page(PageGraveTide, SwampSpells.GraveTide.Id, "Swamp.PageGraveTide.Recipe", new[]
            {
                ItemKit.R(Mireglass, 3),
                ItemKit.R("Ooze", 4),
                ItemKit.R("WitheredBone", 2),
            }, "itm_pagegravetide_icon.png");

            Page(PageRotBloom, SwampSpells.RotBloom.Id, "Swamp.PageRotBloom.Recipe", new[]
            {
                ItemKit.R(Mireglass, 3),
                ItemKit.R("Entrails", 4),
                ItemKit.R("Guck", 2),
            }, "itm_pagerotbloom_icon.png");
        }

        /// <summary>
        /// Builds the page's recipe section, creates the page through GrimoireBook.AddPage and
        /// binds the recipe to the page it returns.
        /// </summary>
        static void Page(string prefab, string spell, string section, RequirementConfig[] recipe, string icon)
        {
            var cfg = Cfg.Recipe(section, CraftingStations.Workbench, 3, recipe, false);
            Cfg.BindRecipe(GrimoireBook.AddPage(prefab, spell, cfg.Station, cfg.Level.Value, cfg.Requirements, icon), cfg);
        }

        /// <summary>
        /// Acts only on armour attachments that contain the set's own skinned meshes; any other
        /// armour attachment is left untouched.
        /// </summary>
        [HarmonyPatch]
        private static class MireboundArmorGuard
        {
            // Only our own meshes stay drawn; every other renderer on the attached armour is switched off.
            static readonly string[] Ours = { Tunic + "_skin", Leggings + "_skin" };

            /// <summary>
            /// Process-wide flag: the renderer survey below runs once for the first matching attach
            /// of any player, not once per player.
            /// </summary>
            static bool logged;

            /// <summary>
            /// Only skinned renderers qualify. StartsWith means suffixed mesh names such as
            /// "MagicMireboundLeggings_skin_w" still count as ours.
            /// </summary>
            static bool IsOurs(Renderer r)
            {
                var smr = r as SkinnedMeshRenderer;
                return smr != null && smr.sharedMesh != null
                    && Ours.Any(n => smr.sharedMesh.name.StartsWith(n));
            }

            /// <summary>
            /// Harmony patches every instance AttachArmor overload returning
            /// List&lt;GameObject&gt;; overloads with other return types are not patched.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Every AttachArmor overload that returns the attached objects.
                return typeof(VisEquipment)
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "AttachArmor" && m.ReturnType == typeof(List<GameObject>));
            }

            static void Postfix(VisEquipment __instance, List<GameObject> __result)
            {
                try
                {
                    // Returns unless some attached object has at least one of the set's meshes
                    // among its children, inactive ones included.
                    if (__result == null || !__result.Any(go => go != null && go.GetComponentsInChildren<Renderer>(true).Any(IsOurs)))
                    {
                        return;
                    }
                    foreach (var go in __result)
                    {
                        if (go == null)
                        {
                            continue;
                        }
                        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        {
                            // Every enabled renderer that is not ours is switched off and logged,
                            // across all objects in the result, inactive children included.
                            if (!IsOurs(r) && r.enabled)
                            {
                                Log.Verbose("Mirebound: switched off a stray renderer '" + r.name + "' (" + MeshName(r) + ", " + MatName(r) + ") in " + go.name);
                                r.enabled = false;
                            }
                        }
                    }

                    // One-time survey of what actually got drawn, so a stray result is a log line to
                    // act on instead of a guess.
                    if (!logged)
                    {
                        // Set before the survey, so even if the survey throws it is not attempted
                        // again.
                        logged = true;
                        var sb = new System.Text.StringBuilder("Mirebound: renderers on the player (one-time check):");
                        foreach (var r in __instance.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r.enabled && r.gameObject.activeInHierarchy)
                            {
                                sb.Append("\n  " + r.name + " [" + r.GetType().Name + "] mesh=" + MeshName(r) + " mat=" + MatName(r));
                            }
                        }
                        // m_bodyModel is read by reflection so its texture names can be logged;
                        // when the field or material is missing the body lines are left out.
                        var bm = typeof(VisEquipment).GetField("m_bodyModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(__instance) as SkinnedMeshRenderer;
                        if (bm != null && bm.sharedMaterial != null)
                        {
                            foreach (string tp in bm.sharedMaterial.GetTexturePropertyNames())
                            {
                                var t = bm.sharedMaterial.GetTexture(tp);
                                if (t != null)
                                {
                                    sb.Append("\n  body " + tp + " = " + t.name);
                                }
                            }
                        }
                        Log.Verbose(sb.ToString());
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged through WarnOnce under the "mireguard" key, and the
                    // attach itself still goes ahead.
                    Log.WarnOnce("mireguard", "Mirebound armor guard: " + e.Message);
                }
            }
            /// <summary>
            /// Uses the skinned mesh for skinned renderers and the MeshFilter mesh otherwise, with
            /// "-" standing in for any missing link.
            /// </summary>
            static string MeshName(Renderer r) { var smr = r as SkinnedMeshRenderer; return smr == null ? r.GetComponent<MeshFilter>()?.sharedMesh?.name ?? "-" : smr.sharedMesh?.name ?? "-"; }
            static string MatName(Renderer r) { return r.sharedMaterial == null ? "-" : r.sharedMaterial.name; }
        }
    }
}
