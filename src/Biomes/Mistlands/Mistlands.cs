/*
 * Registers the Mistlands tier's content: a crafting crystal, a wand, a staff, a three-piece armor
 * set with a set bonus, a food and a sixth grimoire tier with two spell pages. Register runs the
 * steps in a fixed order. Config is bound first because every later step reads MistlandsConfig.
 * The two status effects are built before the armor and food that reference them, and the spells
 * are registered before the weapons that read their eitr costs. Most items follow the same path:
 * clone a vanilla prefab with a setup callback, stop if the clone is null, bind the recipe, write
 * config-driven values inside Cfg.Live, swap in a model or tint the placeholder, set the icon, and
 * hand the item to ItemKit.Add. The static SetBonus, Mistfed and MistheartPrefab fields hold what
 * one step produces for the others.
 */
using System;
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
using Object = UnityEngine.Object;

namespace TelneNia.Biomes.Mistlands
{
    // The Mistlands tier: the Mistheart crystal, a wand, a staff, the mistseer cowl, robe and leggings, a custard and
    // the sixth grimoire tier. The glow is eitr throughout.
    internal static class Mistlands
    {
        /// <summary>
        /// Prefab names of the new items; Mistheart is also the ingredient name in most of the
        /// recipes below.
        /// </summary>
        public const string Mistheart = "MagicMistheart";
        public const string Wand = "MagicEchochitinWand";
        public const string Staff = "MagicRunelanternStaff";
        public const string Custard = "MagicRoyalMistCustard";

        /// <summary>
        /// The three armor prefabs; the robe and leggings names are also compared against in
        /// RegisterArmor to pick the skinned-mesh options.
        /// </summary>
        public const string Hood = "MagicMistseerCowl";
        public const string Robe = "MagicMistseerRobe";
        public const string Leggings = "MagicMistseerLeggings";

        /// <summary>
        /// Page prefabs handed to Page, each paired there with one spell id.
        /// </summary>
        public const string PageGravityWell = "MagicPageGravityWell";
        public const string PageMistwalk = "MagicPageMistwalk";

        /// <summary>
        /// Shared set name that links the three armor pieces to SetBonus; the set size is
        /// pieces.Length, so all three must be worn.
        /// </summary>
        public const string SetName = "MagicSetMistseer";

        /// <summary>
        /// Tint colours used only when a model swap fails: CrystalColor for the crystal, Chitin for
        /// the wand, Ygg for the staff, with EitrGlow as the glow on each of them.
        /// </summary>
        internal static readonly Color CrystalColor = new Color(0.72f, 0.66f, 0.95f);
        internal static readonly Color EitrGlow = new Color(0.55f, 0.45f, 1f);
        internal static readonly Color Chitin = new Color(0.10f, 0.12f, 0.15f);
        internal static readonly Color Ygg = new Color(0.20f, 0.30f, 0.36f);

        /// <summary>
        /// Palette for the placeholder path, where an armor piece is cloned from a vanilla mage
        /// piece and recoloured.
        /// </summary>
        internal static readonly MageRecolor.Palette MagePalette = new MageRecolor.Palette
        {
            Name = "mistseer",
            ClothDark = new Color(0.08f, 0.07f, 0.15f),
            ClothLight = new Color(0.46f, 0.44f, 0.62f),
            TrimDark = new Color(0.38f, 0.20f, 0.10f),
            TrimLight = new Color(0.82f, 0.52f, 0.32f),
            Metal = new Color(0.07f, 0.09f, 0.11f),
            Glow = EitrGlow,
        };

        /// <summary>
        /// Palette for the vanilla-look path, passed to ArmorVisuals.Apply together with each
        /// piece's Look string.
        /// </summary>
        internal static readonly VanillaRecolor.Palette VanillaPalette = new VanillaRecolor.Palette
        {
            Name = "mistseer_v",
            ClothDark = new Color(0.10f, 0.06f, 0.18f),
            ClothLight = new Color(0.40f, 0.30f, 0.58f),
            SecDark = new Color(0.22f, 0.25f, 0.32f),
            SecLight = new Color(0.58f, 0.62f, 0.72f),
            TrimDark = new Color(0.50f, 0.48f, 0.62f),
            TrimLight = new Color(0.85f, 0.82f, 0.95f),
            Metal = new Color(0.05f, 0.05f, 0.07f),
            Accent = new Color(0.70f, 0.45f, 1f),
            Glow = EitrGlow,
        };

        /// <summary>
        /// Built in RegisterEffects and assigned as the set status effect of every armor piece, so
        /// RegisterEffects has to run before RegisterArmor; its icon is filled in from the first
        /// armor icon if it has none.
        /// </summary>
        internal static SE_ClearSight SetBonus;
        /// <summary>
        /// Consumed effect of the custard; its duration is written from config.
        /// </summary>
        internal static SE_Stats Mistfed;
        /// <summary>
        /// Assigned only after the crystal clone succeeds, so it stays null if that clone failed.
        /// </summary>
        internal static GameObject MistheartPrefab;

        /// <summary>
        /// The order matters: MistlandsSpells.Register comes before the wand and staff because they
        /// read EchoPulse, GravityWell and Mistwalk, and the crystal is registered before the items
        /// whose recipes call for it.
        /// </summary>
        public static void Register()
        {
            MistlandsConfig.Bind();
            MistlandsTranslations.Register();
            MistlandsFx.Define();
            RegisterEffects();
            RegisterCrystal();
            MistlandsSpells.Register();
            RegisterWand();
            RegisterStaff();
            RegisterArmor();
            RegisterFood();
            RegisterGrimoire();
            ClearSight.Hook();
        }

        private static void RegisterEffects()
        {
            // The callback fills the start effects; with AuraVisible off the list stays empty and
            // an empty array is passed, so the set bonus starts with no aura or burst.
            SetBonus = ItemKit.MakeEffect<SE_ClearSight>("MagicClearSight", (se) =>
            {
                var effects = new List<GameObject>();
                if (MistlandsConfig.AuraVisible.Value)
                {
                    effects.Add(SpellFx.LocalEffectPrefab("MagicFx_ClearSightAura", "vfx_clearsight_aura", "sfx_clearsight_aura", 0f));
                    effects.Add(SpellFx.LocalEffectPrefab("MagicFx_ClearSightBurst", "vfx_clearsight_burst", "sfx_clearsight_burst", 2.5f));
                }
                se.m_startEffects = SpellFx.Effects(effects.ToArray());
            });

            // Created with no callback; its only configured value here is the duration written
            // below.
            Mistfed = ItemKit.MakeEffect<SE_Stats>("MagicMistfed");
            Cfg.Live(() =>
            {
                // Config holds the bonus on top of normal regen, e.g. 0.25 gives a multiplier of
                // 1.25.
                SetBonus.m_eitrRegenMultiplier = 1f + MistlandsConfig.SetEitrRegen.Value;
                Mistfed.m_ttl = MistlandsConfig.MistfedDuration.Value;
            });
        }

        //
        // The Mistheart crystal, dropped by seeker soldiers.
        //
        private static void RegisterCrystal()
        {
            // Cloned with no station, level 0 and no requirements, so the crystal gets no recipe
            // here and enters the game only through the drop added below.
            var heart = ItemKit.Clone(Mistheart, "Crystal", null, 0, null, (s) =>
            {
                s.m_maxStackSize = 50;
                s.m_weight = 0.5f;
                s.m_value = 0;
                s.m_teleportable = true;
            });
            // On a failed clone nothing else is set up, including the drop table entry.
            if (heart == null) return;

            ModelSwap.Matte.Add("itm_mistheart");
            // The rigid model replaces every existing renderer and collider; when it cannot be
            // applied, the cloned crystal is tinted instead.
            if (!ModelSwap.ApplyRigid(heart.ItemPrefab, "itm_mistheart", new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 1.6f }))
            {
                Placeholder.Tint(heart.ItemPrefab.transform, CrystalColor, EitrGlow, 0.9f);
            }
            ModelSwap.SetIcon(heart.ItemDrop, "itm_mistheart");

            ItemKit.Add(heart);
            MistheartPrefab = heart.ItemPrefab;

            // The drop is added to the SeekerBrute prefab's CharacterDrop; when either is missing,
            // the warning is logged and no drop exists.
            var brute = SpellFx.Vanilla("SeekerBrute");
            var drop = brute != null ? brute.GetComponent<CharacterDrop>() : null;
            if (drop != null)
            {
                // With m_levelMultiplier set, the creature's level can scale the amount dropped.
                var d = new CharacterDrop.Drop { m_prefab = heart.ItemPrefab, m_levelMultiplier = true };
                drop.m_drops.Add(d);
                // The live block captures this one Drop instance, so later writes change the same
                // entry that sits in the table.
                Cfg.Live(() =>
                {
                    d.m_chance = MistlandsConfig.SoldierChance.Value;
                    d.m_amountMin = MistlandsConfig.SoldierMin.Value;
                    // The max is clamped to at least the min, e.g. min 3 and max 1 becomes a range
                    // of 3 to 3.
                    d.m_amountMax = Mathf.Max(MistlandsConfig.SoldierMin.Value, MistlandsConfig.SoldierMax.Value);
                });
            }
            else Log.Warn("Mistlands: the seeker soldier's drop table was not found, no Mistheart from seeker soldiers");
        }

        //
        // The wand.
        //
        private static void RegisterWand()
        {
            var rc = Cfg.Recipe("Mistlands.EchochitinWand.Recipe", CraftingStations.GaldrTable, 1,
                new[] { ItemKit.R("Carapace", 6, 3), ItemKit.R("YggdrasilWood", 4, 2), ItemKit.R("ScaleHide", 2, 1), ItemKit.R(Mistheart, 3, 2) });

            // Cloned from the fireball staff and turned into a one-handed weapon; the vanilla
            // attack is emptied (type None, no projectile, no skill gain), and the spell comes
            // from the SpellBook binding below.
            var wand = ItemKit.Clone(Wand, "StaffFireball", rc.Station, rc.Level.Value, rc.Requirements, (s) =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                s.m_skillType = Skills.SkillType.ElementalMagic;
                s.m_weight = 1f;
                s.m_maxQuality = 4;
                // Extra blunt damage per quality level, up to quality 4.
                s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 2f };
                s.m_attackForce = 0f;
                s.m_maxDurability = 400f;
                s.m_durabilityPerLevel = 50f;
                s.m_useDurabilityDrain = 1f;
                var a = s.m_attack;
                a.m_attackType = Attack.AttackType.None;
                a.m_attackProjectile = null;
                a.m_speedFactor = 0.7f;
                a.m_raiseSkillAmount = 0f;
                // A secondary attack is created if the base has none and its animation is blanked.
                s.m_secondaryAttack = s.m_secondaryAttack ?? new Attack();
                s.m_secondaryAttack.m_attackAnimation = "";
            });
            if (wand == null) return;

            Cfg.BindRecipe(wand, rc);
            // The shared data is captured so the live block writes the damage and eitr cost on the
            // registered item.
            ItemDrop.ItemData.SharedData shared = wand.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                shared.m_damages = new HitData.DamageTypes { m_blunt = MistlandsConfig.EchoBlunt.Value, m_spirit = MistlandsConfig.EchoSpirit.Value };
                // The primary attack's eitr cost follows the bound spell's cost, so the two cannot
                // drift apart.
                shared.m_attack.m_attackEitr = MistlandsSpells.EchoPulse.Eitr;
            });

            Meadows.Meadows.StripStaffFx(wand.ItemPrefab);
            ModelSwap.Matte.Add("wpn_echochitinwand");
            // With the model in place, a light goes at the model's tip. Otherwise each child of
            // the vanilla attach node is shrunk to 45%, tinted and lit at the top of that node.
            if (ModelSwap.ApplyRigid(wand.ItemPrefab, "wpn_echochitinwand", new ModelSwap.Rigid { Emission = 1.6f })) TipLight(wand.ItemPrefab, "wpn_echochitinwand", EitrGlow, 1.4f, 0.5f);
            else
            {
                Transform att = wand.ItemPrefab.transform.Find("attach");
                if (att != null)
                {
                    foreach (Transform tr in att) tr.localScale *= 0.45f;
                    Placeholder.Tint(att, Chitin, EitrGlow, 0.45f);
                    Placeholder.AddLight(att, EitrGlow, 1.4f, 0.5f, Placeholder.TopOf(att));
                }
            }
            ModelSwap.SetIcon(wand.ItemDrop, "wpn_echochitinwand");
            Meadows.Meadows.WeaponFx(wand, "wpn_echochitinwand", "vfx_echochitin_tip_idle", "vfx_echochitin_equip", "sfx_echochitin_equip");

            // SpellBook is keyed by the item's m_name, while WeaponAnimations below is keyed by
            // the prefab name.
            SpellBook.MarkWand(shared.m_name);
            SpellBook.Bind(shared.m_name, MistlandsSpells.EchoPulse.Id);
            WeaponAnimations.Register(Wand, new WeaponAnimations.Swap { VanillaClip = "Fireball Staff Attacks (1)", OurClip = "anim_wand_brambledart", TriggerTime = 0.42f });

            ItemKit.Add(wand);
        }

        /// <summary>
        /// Adds nothing when the prefab has no attach node or the Meadows weapon-glow option is
        /// off; the light sits at the vector read from the stem's tip file, or at the top of attach
        /// when none is read.
        /// </summary>
        private static void TipLight(GameObject prefab, string stem, Color color, float range, float intensity)
        {
            Transform root = prefab.transform.Find("attach");
            if (root == null || !Meadows.MeadowsConfig.WeaponGlow.Value) return;
            Vector3? tip = EmbeddedAssets.ReadVector(stem + "_tip.txt");
            Placeholder.AddLight(root, color, range, intensity, tip ?? Placeholder.TopOf(root));
        }

        //
        // The staff: gravity well on the primary attack, mistwalk on the secondary.
        //
        private static void RegisterStaff()
        {
            // The secondary attack's animation: "staff_fireball" by default, replaced by the
            // shield staff's primary animation when that prefab exists and its animation is
            // non-empty.
            string shieldAnim = "staff_fireball";
            var shield = SpellFx.Vanilla("StaffShield");
            ItemDrop shieldDrop = shield != null ? shield.GetComponent<ItemDrop>() : null;
            if (shieldDrop != null && !string.IsNullOrEmpty(shieldDrop.m_itemData.m_shared.m_attack.m_attackAnimation))
                shieldAnim = shieldDrop.m_itemData.m_shared.m_attack.m_attackAnimation;

            var rc = Cfg.Recipe("Mistlands.RunelanternStaff.Recipe", CraftingStations.GaldrTable, 1,
                new[] { ItemKit.R("YggdrasilWood", 6, 3), ItemKit.R("BlackCore", 2, 1), ItemKit.R("Eitr", 6, 3), ItemKit.R(Mistheart, 8, 4) });

            var staff = ItemKit.Clone(Staff, "StaffFireball", rc.Station, rc.Level.Value, rc.Requirements, (s) =>
            {
                s.m_skillType = Skills.SkillType.ElementalMagic;
                s.m_weight = 3f;
                s.m_maxQuality = 4;
                s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 4f };
                s.m_maxDurability = 400f;
                s.m_durabilityPerLevel = 50f;
                var a = s.m_attack;
                a.m_attackType = Attack.AttackType.None;
                a.m_attackProjectile = null;
                a.m_attackEitr = MistlandsSpells.GravityWell.Eitr;
                a.m_speedFactor = 0.4f;
                a.m_raiseSkillAmount = 0f;
                // Cloned after the primary is configured, so the secondary inherits attack type
                // None, no projectile and speed factor 0.4, then takes its own animation and the
                // Mistwalk eitr cost.
                Attack sec = a.Clone();
                sec.m_attackAnimation = shieldAnim;
                sec.m_attackEitr = MistlandsSpells.Mistwalk.Eitr;
                s.m_secondaryAttack = sec;
            });
            if (staff == null) return;

            Cfg.BindRecipe(staff, rc);
            ItemDrop.ItemData.SharedData shared = staff.ItemDrop.m_itemData.m_shared;
            // The eitr costs are written again here alongside the config damage; the secondary is
            // checked for null before writing.
            Cfg.Live(() =>
            {
                shared.m_damages = new HitData.DamageTypes { m_blunt = MistlandsConfig.StaffBlunt.Value };
                shared.m_attack.m_attackEitr = MistlandsSpells.GravityWell.Eitr;
                if (shared.m_secondaryAttack != null) shared.m_secondaryAttack.m_attackEitr = MistlandsSpells.Mistwalk.Eitr;
            });

            Meadows.Meadows.StripStaffFx(staff.ItemPrefab);
            ModelSwap.Matte.Add("wpn_runelanternstaff");
            // Same model-or-placeholder split as the wand, with a larger light (range 2.2,
            // intensity 0.8) and no shrinking of the placeholder.
            if (ModelSwap.ApplyRigid(staff.ItemPrefab, "wpn_runelanternstaff", new ModelSwap.Rigid { Emission = 1.8f })) TipLight(staff.ItemPrefab, "wpn_runelanternstaff", EitrGlow, 2.2f, 0.8f);
            else
            {
                Transform att = staff.ItemPrefab.transform.Find("attach");
                if (att != null)
                {
                    Placeholder.Tint(att, Ygg, EitrGlow, 0.6f);
                    Placeholder.AddLight(att, EitrGlow, 2.2f, 0.8f, Placeholder.TopOf(att));
                }
            }
            ModelSwap.SetIcon(staff.ItemDrop, "wpn_runelanternstaff");
            Meadows.Meadows.WeaponFx(staff, "wpn_runelanternstaff", "vfx_runelantern_tip_idle", "vfx_runelantern_equip", "sfx_runelantern_equip");

            // Both spells are bound to one item, GravityWell first and Mistwalk second.
            SpellBook.Bind(shared.m_name, MistlandsSpells.GravityWell.Id, MistlandsSpells.Mistwalk.Id);

            ItemKit.Add(staff);
        }

        //
        // The set: a cowl, a robe and leggings.
        //
        private static void RegisterArmor()
        {
            // Chooses whether the set keeps vanilla mage looks; the second argument is passed as
            // true.
            bool useVanilla = ArmorVisuals.UseVanilla("Mistseer", true, "Ashlands mage hood, Ashlands mage robe, mage shoes");

            // Set once any piece takes its own model rather than the vanilla look or the recoloured placeholder.
            bool needsMesh = false;

            // Base is cloned when a piece gets its own model or the vanilla look; PlaceholderBase
            // is cloned when a piece falls back to a recoloured vanilla mage piece.
            var pieces = new[]
            {
                new Piece { Prefab = Hood, Base = "HelmetLeather", PlaceholderBase = "HelmetMage", Look = "HelmetMage_Ashlands|HelmetMage", Stem = "arm_mistseercowl", Section = "Mistlands.MistseerCowl.Recipe", Helmet = true, Armor = MistlandsConfig.HoodArmor, Weight = 2f,
                    Recipe = new[] { ItemKit.R("ScaleHide", 6, 3), ItemKit.R("Carapace", 4, 2), ItemKit.R("Eitr", 4, 2), ItemKit.R(Mistheart, 2, 1) } },
                new Piece { Prefab = Robe, Base = "ArmorTrollLeatherChest", PlaceholderBase = "ArmorMageChest", Look = "ArmorMageChest_Ashlands|ArmorMageChest", Stem = "arm_mistseerrobe", Section = "Mistlands.MistseerRobe.Recipe", Armor = MistlandsConfig.RobeArmor, Weight = 6f,
                    Recipe = new[] { ItemKit.R("ScaleHide", 10, 5), ItemKit.R("Carapace", 6, 3), ItemKit.R("Eitr", 6, 3), ItemKit.R(Mistheart, 3, 1) } },
                new Piece { Prefab = Leggings, Base = "ArmorIronLegs", PlaceholderBase = "ArmorMageLegs", Look = "ArmorMageLegs", Stem = "arm_mistseerleggings", Section = "Mistlands.MistseerLeggings.Recipe", Armor = MistlandsConfig.LeggingsArmor, Weight = 6f,
                    Recipe = new[] { ItemKit.R("ScaleHide", 8, 4), ItemKit.R("Carapace", 5, 3), ItemKit.R("Eitr", 5, 3), ItemKit.R(Mistheart, 2, 1) } },
            };

            Sprite first = null;
            foreach (var p in pieces)
            {
                // The hood ships as a rigid mesh, the robe and leggings as skinned ones.
                bool mesh = p.Helmet ? ModelSwap.HasRigid(p.Stem) : ModelSwap.HasSkinned(p.Stem);
                // The placeholder path is taken only when the vanilla look is off, the piece has
                // no model of its own, and the mage base prefab exists.
                bool placeholder = !useVanilla && !mesh && Fx.SpellFx.Vanilla(p.PlaceholderBase) != null;
                var rc = Cfg.Recipe(p.Section, CraftingStations.GaldrTable, 1, p.Recipe);
                // The setup clears the base's equip effect, damage modifiers and movement penalty,
                // and links the piece to the set and SetBonus.
                var item = ItemKit.Clone(p.Prefab, placeholder ? p.PlaceholderBase : p.Base, rc.Station, rc.Level.Value, rc.Requirements, (s) =>
                {
                    s.m_weight = p.Weight;
                    s.m_maxQuality = 4;
                    s.m_movementModifier = 0f;
                    s.m_damageModifiers = ItemKit.NoMods();
                    s.m_equipStatusEffect = null;
                    s.m_setName = SetName;
                    s.m_setSize = pieces.Length;
                    s.m_setStatusEffect = SetBonus;
                });
                if (item == null) continue;

                Cfg.BindRecipe(item, rc);
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // The piece's armor entry and helmet flag are copied into locals that the live
                // block reads.
                ConfigEntry<float> ent = p.Armor;
                bool helmet = p.Helmet;
                Cfg.Live(() =>
                {
                    shared.m_armor = ent.Value;
                    // The helmet gets half the per-level armor, e.g. a config value of 2 gives the
                    // cowl 1 and the robe and leggings 2.
                    shared.m_armorPerLevel = MistlandsConfig.ArmorPerLevel.Value * (helmet ? 0.5f : 1f);
                    shared.m_eitrRegenModifier = MistlandsConfig.PieceEitrRegen.Value;
                    shared.m_movementModifier = MistlandsConfig.MovementModifier.Value;
                });

                ModelSwap.Matte.Add(p.Stem);

                // There are three visual paths: the vanilla look, a recoloured mage placeholder
                // (with a generated icon if no icon file is found), or the piece's own model.
                if (useVanilla) ArmorVisuals.Apply(item, p.Look, VanillaPalette, p.Helmet, "keeping its base piece's look");
                else if (placeholder) { MageRecolor.Apply(item, MagePalette); if (!ModelSwap.SetIcon(item.ItemDrop, p.Stem)) MageRecolor.Icon(item, MagePalette); }
                else
                {
                    needsMesh = true;
                    // ok is false whenever no mesh exists. For the robe, the "_w" skin variant is
                    // used only when the cloth option is off and that asset is present.
                    bool ok = mesh && (p.Helmet
                        ? ModelSwap.ApplyRigid(item.ItemPrefab, p.Stem, new ModelSwap.Rigid { Emission = 1.5f })
                        : ModelSwap.ApplySkinned(item.ItemPrefab, p.Stem, 1.5f, p.Prefab == Robe && !ClothOn && EmbeddedAssets.Exists(p.Stem + "_w_skin.ymsh.gz") ? p.Stem + "_w" : null));
                    if (ok && !p.Helmet)
                    {
                        // A skinned chest or leg piece gets body paint as its armor material and
                        // registers the body parts to hide under it; only the leggings hide
                        // "Hips", and the chest list is empty.
                        shared.m_armorMaterial = CleanArmor.BodyPaint(p.Stem, p.Prefab == Leggings);
                        if (p.Prefab == Leggings) BodyHide.RegisterLegs(p.Prefab, HideLegs, 0.5f);
                        else BodyHide.RegisterChest(p.Prefab, HideChest, 0.5f);
                    }
                    // Reached when the own-model path was taken but no model applied; the piece
                    // keeps its base's look.
                    if (!ok) Log.Warn("Mistlands: " + p.Prefab + " has neither a model nor the vanilla mage base");
                    ModelSwap.SetIcon(item.ItemDrop, p.Stem);
                }
                // Takes the first icon found in the order cowl, robe, leggings, skipping pieces
                // whose clone failed.
                if (first == null && shared.m_icons.Length > 0) first = shared.m_icons[0];
                ItemKit.Add(item);
            }

            // The set bonus keeps any icon it already has; otherwise it stays null if no piece
            // produced one.
            if (SetBonus.m_icon == null) SetBonus.m_icon = first;

            // The robe's cloth skirt, only needed when a piece uses its own model.
            if (!needsMesh) return;
            // The skirt is registered under the robe's skin name, "_skin" appended to the prefab,
            // and receives the current cloth option.
            var robe = CleanArmor.RobeSkirt("arm_mistseerrobe_cloth.gz", 1.7f, 0.165f, 0.125f, true, 0.075f, 0.012f, CleanArmor.MageTune(-1f));
            robe.MantleCloth = true;
            ArmorCloth.Register(Robe + "_skin", robe, ClothOn);
        }

        /// <summary>
        /// Evaluated on every read: the robe path and the skirt registration each call
        /// CleanArmor.RobeCloth separately.
        /// </summary>
        private static bool ClothOn
        {
            get { return CleanArmor.RobeCloth("Mistlands.MistseerMantle", "Mistseer", "robe skirt, bell sleeves, trinkets and cowl mantle"); }
        }

        // Body parts hidden under the robe and under the leggings.
        private static readonly string[] HideChest = new string[0];
        private static readonly string[] HideLegs = new[] { "Hips" };

        //
        // The food.
        //
        private static void RegisterFood()
        {
            // A cauldron recipe at level 4.
            var rc = Cfg.Recipe("Mistlands.RoyalMistCustard.Recipe", CraftingStations.Cauldron, 4,
                new[] { ItemKit.R("RoyalJelly", 3), ItemKit.R("MushroomMagecap", 3), ItemKit.R("Sap", 2), ItemKit.R(Mistheart, 1) }, false);

            // Cloned from the seeker aspic with Mistfed as its eaten effect, which is why
            // RegisterEffects must run earlier.
            var custard = ItemKit.Clone(Custard, "SeekerAspic", rc.Station, rc.Level.Value, rc.Requirements, (s) =>
            {
                s.m_consumeStatusEffect = Mistfed;
                s.m_maxStackSize = 10;
                s.m_weight = 1f;
            });
            if (custard == null) return;

            Cfg.BindRecipe(custard, rc);
            ItemDrop.ItemData.SharedData shared = custard.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                shared.m_food = MistlandsConfig.CustardHealth.Value;
                shared.m_foodStamina = MistlandsConfig.CustardStamina.Value;
                // The config eitr passes through Balance.FoodEitr, not straight into the item.
                shared.m_foodEitr = Spells.Balance.FoodEitr(MistlandsConfig.CustardEitr.Value);
                shared.m_foodBurnTime = MistlandsConfig.CustardDuration.Value;
                shared.m_foodRegen = MistlandsConfig.CustardRegen.Value;
                // The yield per craft is written only when a recipe exists for the custard.
                if (custard.Recipe != null && custard.Recipe.Recipe != null) custard.Recipe.Recipe.m_amount = MistlandsConfig.CustardCraftAmount.Value;
            });

            ModelSwap.Matte.Add("itm_royalmistcustard");
            if (!ModelSwap.ApplyRigid(custard.ItemPrefab, "itm_royalmistcustard", new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 1.2f }))
            {
                Placeholder.Tint(custard.ItemPrefab.transform, new Color(0.86f, 0.80f, 0.95f), EitrGlow, 0.2f);
            }
            ModelSwap.SetIcon(custard.ItemDrop, "itm_royalmistcustard");

            ItemKit.Add(custard);
        }

        //
        // The sixth grimoire tier and its two pages.
        //
        private static void RegisterGrimoire()
        {
            // The tier-six book recipe sits at galdr table level 2 and needs the queen's trophy.
            var rc = Cfg.Recipe("Grimoire.Tier6.Recipe", CraftingStations.GaldrTable, 2,
                new[] { ItemKit.R("TrophySeekerQueen", 1), ItemKit.R(Mistheart, 10), ItemKit.R("ScaleHide", 6), ItemKit.R("QueenDrop", 2) }, false);

            ModelSwap.Matte.Add("itm_grimoire6");
            // OnRegistered binds the recipe to the book item once GrimoireBook registers it, since
            // the book is not created here.
            var tier = new GrimoireBook.Tier
            {
                Prefab = GrimoireBook.Tier6,
                Stem = "itm_grimoire6",
                Level = 6,
                PassiveText = "$magic_grimoire6_passive",
                Station = rc.Station,
                StationLevel = rc.Level.Value,
                Recipe = rc.Requirements,
                OnRegistered = (book) => Cfg.BindRecipe(book, rc),
            };
            GrimoireBook.AddTier(tier);

            // Slots, eitr regen and cooldown reduction are written onto the tier object, and then
            // ApplyTier pushes them to the book.
            Cfg.Live(() =>
            {
                tier.Slots = MistlandsConfig.Tier6Slots.Value;
                tier.EitrRegen = MistlandsConfig.Tier6EitrRegen.Value;
                tier.CooldownReduction = MistlandsConfig.Tier6CooldownReduction.Value;
                GrimoireBook.ApplyTier(tier);
            });

            // Each page teaches one spell.
            Page(PageGravityWell, MistlandsSpells.GravityWell.Id, "Mistlands.PageGravityWell.Recipe",
                new[] { ItemKit.R(Mistheart, 3), ItemKit.R("BlackCore", 1), ItemKit.R("Eitr", 2) }, "itm_pagegravitywell_icon.png");
            Page(PageMistwalk, MistlandsSpells.Mistwalk.Id, "Mistlands.PageMistwalk.Recipe",
                new[] { ItemKit.R(Mistheart, 3), ItemKit.R("Wisp", 2), ItemKit.R("ScaleHide", 1) }, "itm_pagemistwalk_icon.png");
        }

        /// <summary>
        /// A page recipe at galdr table level 1; GrimoireBook.AddPage builds the item from the
        /// spell id and icon file, and the recipe is bound to whatever it returns.
        /// </summary>
        private static void Page(string prefab, string spell, string section, RequirementConfig[] recipe, string icon)
        {
            var rc = Cfg.Recipe(section, CraftingStations.GaldrTable, 1, recipe, false);
            var item = GrimoireBook.AddPage(prefab, spell, rc.Station, rc.Level.Value, rc.Requirements, icon);
            Cfg.BindRecipe(item, rc);
        }

        /// <summary>
        /// Per-piece data for RegisterArmor: the prefab to create, the two possible bases, the
        /// vanilla look, the model stem, the recipe section, the armor config entry, the weight and
        /// the ingredients.
        /// </summary>
        private class Piece
        {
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
    }
}
