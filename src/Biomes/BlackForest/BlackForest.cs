/*
 * Adds the Black Forest tier to the game through Jotunn. It makes trolls drop vanilla Amber,
 * clones vanilla prefabs into a wand, a staff, three armor pieces and a broth, and adds a grimoire
 * tier with two spell pages. Register fixes the order: the status effects are built before the
 * armor and the broth that reference them, and the spells are registered before the weapons that
 * read their ids and eitr costs. Each item follows one path: Cfg.Recipe reads a recipe section,
 * ItemKit.Clone copies a vanilla prefab and edits its shared data, and Cfg.BindRecipe ties the two
 * together. A Cfg.Live callback then writes the config values, visuals come from an authored model
 * or a placeholder, and ItemKit.Add registers the item. The static effects, the cached hide
 * texture and the palettes are shared by all of these steps.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Items;
using TelneNia.Util;
using System;
using UnityEngine;
using Balance = TelneNia.Spells.Balance;
using GrimoireBook = TelneNia.Grimoire.GrimoireBook;
using ItemKit = TelneNia.Items.ItemKit;
using ModelSwap = TelneNia.Util.ModelSwap;
using Placeholder = TelneNia.Util.Placeholder;
using SpellBook = TelneNia.Spells.SpellBook;
using SpellFx = TelneNia.Fx.SpellFx;

namespace TelneNia.Biomes.BlackForest
{
    /// <summary>
    /// The Black Forest tier: amber from trolls, the wispwood wand, the ambersap staff, the
    /// Barrowgrove armor set, the wisp eye broth and the tier 2 grimoire with its two pages.
    /// </summary>
    internal static class BlackForest
    {
        /// <summary>
        /// Prefab and set names used to register the items, to compare prefab names and to build
        /// the recipe and spell bindings.
        /// </summary>
        public const string Amber = "Amber";
        /// <summary>
        /// Registered only as a legacy alias that resolves to vanilla Amber.
        /// </summary>
        public const string LegacyBurialAmber = "MagicBurialAmber";
        public const string Wand = "MagicWispwoodWand";
        public const string Staff = "MagicAmbersapStaff";
        public const string Broth = "MagicWispEyeBroth";
        public const string Hood = "MagicBarrowgroveHood";
        public const string Tunic = "MagicBarrowgroveTunic";
        public const string Leggings = "MagicBarrowgroveLeggings";
        public const string PageAmberEntomb = "MagicPageAmberEntomb";
        public const string PageBarrowLantern = "MagicPageBarrowLantern";
        public const string SetName = "MagicSetBarrowgrove";

        /// <summary>
        /// The one set status effect that all three Barrowgrove pieces point at. RegisterArmor
        /// reads it directly, so it must exist before armor registration.
        /// </summary>
        internal static SE_Stats SetBonus;
        /// <summary>
        /// Granted when the broth is eaten. Its duration, eitr regen and skill bonus come from the
        /// config.
        /// </summary>
        internal static SE_Stats WispSight;

        /// <summary>
        /// Lazily built, shared noise texture; null until DarkHide first runs.
        /// </summary>
        private static Texture2D darkHide;

        public static void Register()
        {
            // Config and translations are bound first, because every later step reads
            // BlackForestConfig values.
            BlackForestConfig.Bind();
            BlackForestTranslations.Register();
            BlackForestFx.Define();
            // Must run before RegisterArmor, which reads SetBonus.m_icon directly, and before
            // RegisterFood, which hands WispSight to the broth.
            RegisterEffects();
            RegisterCrystal();
            // Runs before the weapons, which read the spells' ids and eitr costs.
            BlackForestSpells.Register();
            RegisterWand();
            RegisterStaff();
            RegisterArmor();
            RegisterFood();
            RegisterGrimoire();
        }

        private static void RegisterEffects()
        {
            // The aura and light toggles are read when this effect is built, outside the Cfg.Live
            // block below. A disabled toggle passes null for its slot to SpellFx.Effects.
            SetBonus = ItemKit.MakeEffect<SE_Stats>("MagicBarrowgrove", se =>
            {
                se.m_startEffects = SpellFx.Effects(
                    BlackForestConfig.AuraBurst.Value ? GravewardenAura() : null,
                    BlackForestConfig.SteadyLight.Value ? GravewardenLight() : null);
            });
            WispSight = ItemKit.MakeEffect<SE_Stats>("MagicWispSight", se =>
            {
                // The skill that SightElemental's modifier applies to, set in the Live block.
                se.m_skillLevel = Skills.SkillType.ElementalMagic;
            });
            Cfg.Live(() =>
            {
                // The config holds a bonus fraction, so it is stored as a multiplier: SetEitrRegen
                // 0.25 becomes 1.25.
                SetBonus.m_eitrRegenMultiplier = 1f + BlackForestConfig.SetEitrRegen.Value;
                WispSight.m_ttl = BlackForestConfig.SightDuration.Value;
                WispSight.m_eitrRegenMultiplier = 1f + BlackForestConfig.SightEitrRegen.Value;
                WispSight.m_skillLevelModifier = BlackForestConfig.SightElemental.Value;
            });
        }

        /// <summary>The set's gravewarden aura, or a placeholder with a light when the authored
        /// effect cannot be loaded.</summary>
        private static GameObject GravewardenAura()
        {
            // Tries the authored effect first. A null result means it could not be loaded, and the
            // fallback below is built instead.
            var preset = SpellFx.LocalEffectPrefab(
                "MagicFx_GravewardenAura", "vfx_gravewarden_aura", null, 0f, 0.22f, true);
            if (preset != null)
            {
                return preset;
            }
            var aura = SpellFx.EmptyPrefab("MagicFx_GravewardenAura", true);
            // A non-persistent ZNetView keeps each spawned aura out of the saved world.
            aura.GetComponent<ZNetView>().m_persistent = false;
            // Fallback is only a light: range 4, intensity 0.5, placed 1.15 above the origin.
            Placeholder.AddLight(aura.transform, WispGlow, 4f, 0.5f, new Vector3(0f, 1.15f, 0f));
            PrefabManager.Instance.AddPrefab(aura);
            return aura;
        }

        /// <summary>The set's steady gravewarden light, a single point light.</summary>
        private static GameObject GravewardenLight()
        {
            var light = SpellFx.EmptyPrefab("MagicFx_GravewardenLight", true);
            light.GetComponent<ZNetView>().m_persistent = false;
            // Range and intensity are read from the config once, when the prefab is built, and are
            // not part of any Live block.
            Placeholder.AddLight(light.transform, new Color(0.5f, 0.95f, 0.85f),
                BlackForestConfig.LightRange.Value, BlackForestConfig.LightIntensity.Value,
                new Vector3(0f, 1.25f, 0f));
            PrefabManager.Instance.AddPrefab(light);
            return light;
        }

        /// <summary>
        /// Maps the retired MagicBurialAmber onto the vanilla Amber and adds Amber to the troll's
        /// drops, with chance and amounts from the config.
        /// </summary>
        private static void RegisterCrystal()
        {
            // Added before the lookup, so the alias exists even when Amber is not found.
            LegacyNames.Add(LegacyBurialAmber, Amber);
            var amber = SpellFx.Vanilla(Amber);
            // Without the vanilla prefab, no drop is added at all.
            if (amber == null)
            {
                Log.Warn("Black Forest: vanilla Amber not found, no amber from trolls");
                return;
            }
            var troll = SpellFx.Vanilla("Troll");
            var drops = troll != null ? troll.GetComponent<CharacterDrop>() : null;
            if (drops != null)
            {
                // m_levelMultiplier scales the dropped amount with the troll's level.
                var drop = new CharacterDrop.Drop { m_prefab = amber, m_levelMultiplier = true };
                // The drop is added once. The Live block then changes this same instance, so
                // config edits reach the troll's table without adding more entries.
                drops.m_drops.Add(drop);
                Cfg.Live(() =>
                {
                    drop.m_chance = BlackForestConfig.TrollChance.Value;
                    drop.m_amountMin = BlackForestConfig.TrollMin.Value;
                    // The max never falls below the min. With TrollMin 3 and TrollMax 1, both
                    // bounds become 3.
                    drop.m_amountMax = Mathf.Max(BlackForestConfig.TrollMin.Value, BlackForestConfig.TrollMax.Value);
                });
            }
            else
            {
                Log.Warn("Black Forest: the troll's drop table was not found, no amber from trolls");
            }
        }

        private static void RegisterWand()
        {
            // Recipe for the wand: a config section name, the Forge at station level 1, and
            // default requirements.
            var wandRecipe = Cfg.Recipe("BlackForest.WispwoodWand.Recipe", CraftingStations.Forge, 1,
                new[]
                {
                    ItemKit.R("FineWood", 6, 3), ItemKit.R("GreydwarfEye", 4, 2),
                    ItemKit.R(Amber, 3, 2), ItemKit.R("Bronze", 1, 1)
                }, true);
            // Starts from the fireball staff and reshapes it as a one-handed Elemental Magic
            // weapon. Attack type None and no projectile remove the vanilla fireball, so casting
            // relies on the SpellBook binding further down.
            var wand = ItemKit.Clone(Wand, "StaffFireball", wandRecipe.Station, wandRecipe.Level.Value, wandRecipe.Requirements, s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                s.m_skillType = Skills.SkillType.ElementalMagic;
                s.m_weight = 1f;
                s.m_maxQuality = 4;
                s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 4f };
                s.m_attackForce = 5f;
                s.m_maxDurability = 200f;
                s.m_durabilityPerLevel = 50f;
                s.m_useDurabilityDrain = 1f;
                var attack = s.m_attack;
                attack.m_attackType = Attack.AttackType.None;
                attack.m_attackProjectile = null;
                attack.m_speedFactor = 0.6f;
                // A zero skill raise means the bare swing gives no skill progress.
                attack.m_raiseSkillAmount = 0f;
                // Some bases carry no secondary attack, so one is created before its animation is
                // cleared.
                s.m_secondaryAttack = s.m_secondaryAttack ?? new Attack();
                s.m_secondaryAttack.m_attackAnimation = "";
            });
            // Clone gives null when it fails; nothing else is registered for the wand then.
            if (wand == null)
            {
                return;
            }
            Cfg.BindRecipe(wand, wandRecipe);
            var ws = wand.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                // Damage is rebuilt as pure blunt from the config, replacing every damage type the
                // base staff had. The eitr cost tracks the Wisp Seeker spell.
                ws.m_damages = new HitData.DamageTypes { m_blunt = BlackForestConfig.SeekerBlunt.Value };
                ws.m_attack.m_attackEitr = BlackForestSpells.WispSeeker.Eitr;
            });
            Meadows.Meadows.StripStaffFx(wand.ItemPrefab);
            ModelSwap.Matte.Add("wpn_wispwoodwand");
            // ApplyRigid reports whether the authored model was applied. Only then does the tip
            // light use the model's declared tip point.
            if (ModelSwap.ApplyRigid(wand.ItemPrefab, "wpn_wispwoodwand", new ModelSwap.Rigid { Emission = 2f }))
            {
                TipLight(wand.ItemPrefab, "wpn_wispwoodwand", WispGlow, 1.6f, 0.7f);
            }
            else
            {
                // No model: a shrunken, tinted placeholder with a light at its top.
                var attach = wand.ItemPrefab.transform.Find("attach");
                if (attach != null)
                {
                    foreach (Transform part in attach)
                    {
                        // Iterating a Transform visits only its direct children, so each top-level
                        // part is scaled to 45 percent.
                        part.localScale *= 0.45f;
                    }
                    Placeholder.Tint(attach, new Color(0.35f, 0.3f, 0.28f), WispGlow, 0.6f);
                    Placeholder.AddLight(attach, WispGlow, 1.6f, 0.7f, Placeholder.TopOf(attach));
                }
            }
            ModelSwap.SetIcon(wand.ItemDrop, "wpn_wispwoodwand");
            Meadows.Meadows.WeaponFx(wand, "wpn_wispwoodwand", "vfx_wispwood_tip_idle",
                "vfx_wispwood_equip", "sfx_wispwood_equip");
            // The shared name, not the prefab name, is the key for both SpellBook calls.
            SpellBook.MarkWand(wand.ItemDrop.m_itemData.m_shared.m_name);
            SpellBook.Bind(wand.ItemDrop.m_itemData.m_shared.m_name, BlackForestSpells.WispSeeker.Id);
            // Registered by prefab name; the vanilla fireball clip is replaced by the wand's own
            // clip.
            Fx.WeaponAnimations.Register(Wand, new Fx.WeaponAnimations.Swap
            {
                VanillaClip = "Fireball Staff Attacks (1)",
                OurClip = "anim_wand_brambledart",
                TriggerTime = 0.42f
            });
            ItemKit.Add(wand);
        }

        /// <summary>A light at the model's declared tip point, or at the top of the attach when
        /// none is declared.</summary>
        private static void TipLight(GameObject prefab, string stem, Color color, float range, float intensity)
        {
            // Gives up without a light when there is no attach point or the Meadows weapon glow
            // option is off.
            var attach = prefab.transform.Find("attach");
            if (attach == null || !Meadows.MeadowsConfig.WeaponGlow.Value)
            {
                return;
            }
            // Reads the tip from the embedded asset named after the stem. For example,
            // "wpn_ambersapstaff" reads "wpn_ambersapstaff_tip.txt". A null result falls back to
            // the top of the attach.
            var tip = TelneNia.Util.EmbeddedAssets.ReadVector(stem + "_tip.txt");
            Placeholder.AddLight(attach, color, range, intensity,
                tip ?? Placeholder.TopOf(attach));
        }

        private static void RegisterStaff()
        {
            // The secondary takes the vanilla shield staff's attack animation when it is found.
            var shieldAnim = "staff_fireball";
            // The default animation is kept when the shield staff, its ItemDrop or its animation
            // name is absent.
            var shield = SpellFx.Vanilla("StaffShield");
            var shieldItem = shield != null ? shield.GetComponent<ItemDrop>() : null;
            if (shieldItem != null && !string.IsNullOrEmpty(shieldItem.m_itemData.m_shared.m_attack.m_attackAnimation))
            {
                shieldAnim = shieldItem.m_itemData.m_shared.m_attack.m_attackAnimation;
            }
            var staffRecipe = Cfg.Recipe("BlackForest.AmbersapStaff.Recipe", CraftingStations.Forge, 1,
                new[]
                {
                    ItemKit.R("FineWood", 4, 2), ItemKit.R("Resin", 8, 4),
                    ItemKit.R(Amber, 8, 4), ItemKit.R("Bronze", 2, 1)
                }, true);
            // The staff uses Blood Magic, unlike the wand, and keeps the base staff's two-handed
            // setup.
            var staff = ItemKit.Clone(Staff, "StaffFireball", staffRecipe.Station, staffRecipe.Level.Value, staffRecipe.Requirements, s =>
            {
                s.m_skillType = Skills.SkillType.BloodMagic;
                s.m_weight = 2.5f;
                s.m_maxQuality = 4;
                s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 3f };
                s.m_maxDurability = 250f;
                s.m_durabilityPerLevel = 50f;
                var attack = s.m_attack;
                attack.m_attackType = Attack.AttackType.None;
                attack.m_attackProjectile = null;
                attack.m_attackEitr = BlackForestSpells.AmberEntomb.Eitr;
                attack.m_speedFactor = 0.4f;
                attack.m_raiseSkillAmount = 0f;
                // The clone is taken after the primary edits, so the secondary inherits no
                // projectile, attack type None and speed 0.4. Only its animation and eitr cost
                // differ.
                var secondary = attack.Clone();
                secondary.m_attackAnimation = shieldAnim;
                secondary.m_attackEitr = BlackForestSpells.BarrowLantern.Eitr;
                s.m_secondaryAttack = secondary;
            });
            if (staff == null)
            {
                return;
            }
            Cfg.BindRecipe(staff, staffRecipe);
            var ss = staff.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                ss.m_damages = new HitData.DamageTypes { m_blunt = BlackForestConfig.GlobBlunt.Value };
                ss.m_attack.m_attackEitr = BlackForestSpells.AmberEntomb.Eitr;
                // The secondary is set at clone time, but this guard keeps the Live block from
                // failing if it is ever null.
                if (ss.m_secondaryAttack != null)
                {
                    ss.m_secondaryAttack.m_attackEitr = BlackForestSpells.BarrowLantern.Eitr;
                }
            });
            Meadows.Meadows.StripStaffFx(staff.ItemPrefab);
            ModelSwap.Matte.Add("wpn_ambersapstaff");
            // Same model-or-placeholder choice as the wand, but without shrinking the placeholder
            // parts.
            if (ModelSwap.ApplyRigid(staff.ItemPrefab, "wpn_ambersapstaff", new ModelSwap.Rigid { Emission = 2.2f }))
            {
                TipLight(staff.ItemPrefab, "wpn_ambersapstaff", AmberGlow, 2.2f, 1f);
            }
            else
            {
                var attach = staff.ItemPrefab.transform.Find("attach");
                if (attach != null)
                {
                    Placeholder.Tint(attach, new Color(0.55f, 0.42f, 0.3f), AmberGlow, 0.6f);
                    Placeholder.AddLight(attach, AmberGlow, 2.2f, 1f, Placeholder.TopOf(attach));
                }
            }
            ModelSwap.SetIcon(staff.ItemDrop, "wpn_ambersapstaff");
            Meadows.Meadows.WeaponFx(staff, "wpn_ambersapstaff", "vfx_ambersap_tip_idle",
                "vfx_ambersap_equip", "sfx_ambersap_equip");
            // Binds both spells to the staff's shared name, Amber Entomb first, then Barrow
            // Lantern.
            SpellBook.Bind(staff.ItemDrop.m_itemData.m_shared.m_name,
                BlackForestSpells.AmberEntomb.Id, BlackForestSpells.BarrowLantern.Id);
            ItemKit.Add(staff);
        }

        /// <summary>
        /// The Barrowgrove hood, tunic and leggings. Each piece either keeps a vanilla look, takes a
        /// recoloured mage placeholder, or wears its own mesh (or a tinted placeholder without one).
        /// Every piece gives eitr regen; the full set gives the set bonus.
        /// </summary>
        private static void RegisterArmor()
        {
            // Chooses whether pieces should try to keep a recoloured vanilla look.
            var vanilla = ArmorVisuals.UseVanilla("Barrowgrove", false, "Ashlands mage hood, mage robe, troll-leather trousers");
            // Set when any piece takes its own mesh or the tinted placeholder; the cloth setup at
            // the end runs only then.
            var armorFx = false;

            // Only the tunic and leggings name a Paint prefab; the hood's null Paint yields no
            // body paint.
            var pieces = new[]
            {
                new Piece { Prefab = Hood, Base = "HelmetLeather", PlaceholderBase = "HelmetMage",
                    Look = "HelmetMage_Ashlands|HelmetMage", Stem = "arm_barrowgrovehood",
                    Section = "BlackForest.BarrowgroveHood.Recipe", Helmet = true,
                    Armor = BlackForestConfig.HoodArmor, Weight = 1.5f,
                    Recipe = new[]
                    {
                        ItemKit.R("TrollHide", 3, 2), ItemKit.R("Bronze", 1, 1),
                        ItemKit.R(Amber, 2, 1)
                    } },
                new Piece { Prefab = Tunic, Base = "ArmorTrollLeatherChest", PlaceholderBase = "ArmorMageChest",
                    Look = "ArmorMageChest", Stem = "arm_barrowgrovetunic", Paint = "ArmorTrollLeatherChest",
                    Section = "BlackForest.BarrowgroveTunic.Recipe", Armor = BlackForestConfig.TunicArmor,
                    Weight = 4, Recipe = new[]
                    {
                        ItemKit.R("TrollHide", 5, 3), ItemKit.R("Bronze", 2, 1),
                        ItemKit.R(Amber, 3, 1), ItemKit.R("LeatherScraps", 4, 2)
                    } },
                new Piece { Prefab = Leggings, Base = "ArmorIronLegs", PlaceholderBase = "ArmorMageLegs",
                    Look = "ArmorTrollLeatherLegs|ArmorMageLegs", Stem = "arm_barrowgroveleggings", Paint = "ArmorTrollLeatherLegs",
                    Section = "BlackForest.BarrowgroveLeggings.Recipe", Armor = BlackForestConfig.LeggingsArmor,
                    Weight = 4, Recipe = new[]
                    {
                        ItemKit.R("TrollHide", 4, 2), ItemKit.R("Bronze", 1, 1),
                        ItemKit.R(Amber, 2, 1), ItemKit.R("BoneFragments", 4, 2)
                    } }
            };
            // Filled from the first piece that ends up with an icon.
            Sprite setIcon = null;
            foreach (var p in pieces)
            {
                // Helmets use a rigid mesh and body pieces a skinned one, so the matching asset
                // check is made.
                var hasMesh = p.Helmet ? ModelSwap.HasRigid(p.Stem) : ModelSwap.HasSkinned(p.Stem);
                // The mage placeholder is used only when the vanilla look is off, there is no
                // authored mesh, and the mage prefab exists. The clone base then switches from
                // Base to PlaceholderBase.
                var mageLook =
                    !vanilla && !hasMesh && SpellFx.Vanilla(p.PlaceholderBase) != null;
                var r = Cfg.Recipe(p.Section, CraftingStations.Workbench, 2, p.Recipe, true);
                var item = ItemKit.Clone(p.Prefab, mageLook ? p.PlaceholderBase : p.Base, r.Station, r.Level.Value, r.Requirements,
                    s =>
                {
                    s.m_weight = p.Weight;
                    s.m_maxQuality = 4;
                    // Overwritten by the Live block below, like the armor values.
                    s.m_movementModifier = 0f;
                    s.m_damageModifiers = ItemKit.NoMods();
                    // No equip effect: per-piece eitr comes from m_eitrRegenModifier, and the
                    // status effect comes only from the full set.
                    s.m_equipStatusEffect = null;
                    s.m_setName = SetName;
                    // All three pieces share SetName, and the set size equals pieces.Length, so
                    // SetBonus needs all three pieces worn.
                    s.m_setSize = pieces.Length;
                    s.m_setStatusEffect = SetBonus;
                });
                if (item == null)
                {
                    continue;
                }
                Cfg.BindRecipe(item, r);
                var shared = item.ItemDrop.m_itemData.m_shared;
                Cfg.Live(() =>
                {
                    shared.m_armor = p.Armor.Value;
                    // Helmets get half the per-level armor: ArmorPerLevel 2 gives the hood 1 per
                    // level and the body pieces 2.
                    shared.m_armorPerLevel = BlackForestConfig.ArmorPerLevel.Value * (p.Helmet ? 0.5f : 1f);
                    shared.m_eitrRegenModifier = BlackForestConfig.PieceEitrRegen.Value;
                    shared.m_movementModifier = BlackForestConfig.MovementModifier.Value;
                });
                ModelSwap.Matte.Add(p.Stem);
                // ArmorVisuals.Apply runs only when the vanilla look is chosen. If that look is
                // off or Apply fails, the piece falls through to the mage or custom path.
                if (!(vanilla && ArmorVisuals.Apply(item, p.Look, VanillaPalette, p.Helmet, "keeping the custom look")))
                {
                    if (mageLook)
                    {
                        // The mage placeholder, recoloured with the set's palette.
                        MageRecolor.Apply(item, MagePalette);
                            // The authored icon wins; when none exists, the mage icon is
                            // recoloured with the same palette.
                            if (!ModelSwap.SetIcon(item.ItemDrop, p.Stem))
                            {
                                MageRecolor.Icon(item, MagePalette);
                            }
                    }
                    else
                    {
                        armorFx = true;
                        // The tunic is left out of the double-sided list; the hood and leggings
                        // are added.
                        if (p.Prefab != Tunic)
                        {
                            CleanArmor.DoubleSide.Add(p.Stem);
                        }
                        // Without a mesh, the apply calls are skipped and shaped stays false. The
                        // tunic alone passes a robe mesh, which depends on the cloth switch.
                        var shaped = hasMesh && (p.Helmet
                            ? ModelSwap.ApplyRigid(item.ItemPrefab, p.Stem, new ModelSwap.Rigid { Emission = 1.5f })
                            : ModelSwap.ApplySkinned(item.ItemPrefab, p.Stem, 1.5f,
                                p.Prefab == Tunic ? CleanArmor.RobeMesh(p.Stem, ClothOn) : null));
                        // Without its own mesh the piece falls back to the tinted placeholder.
                        if (!shaped)
                        {
                            // For the hood this passes null. For the others, PaintOf gives a
                            // darkened copy of the vanilla body material, or null.
                            ArmorPlaceholder(item, p.Paint == null ? null : PaintOf(p.Paint));
                        }
                        else if (!p.Helmet)
                        {
                            // A shaped body piece takes its body paint from CleanArmor; the second
                            // argument is true only for the leggings.
                            item.ItemDrop.m_itemData.m_shared.m_armorMaterial =
                                CleanArmor.BodyPaint(p.Stem, p.Prefab == Leggings);
                        }
                        // Shaped body pieces hide the body parts they cover; helmets don't.
                        if (shaped && !p.Helmet)
                        {
                            if (p.Prefab == Leggings)
                            {
                                Fx.BodyHide.RegisterLegs(p.Prefab);
                            }
                            else
                            {
                                Fx.BodyHide.RegisterChest(p.Prefab);
                            }
                        }
                        ModelSwap.SetIcon(item.ItemDrop, p.Stem);
                    }
                }
                // With the hood listed first, its icon normally becomes the set icon. A later
                // piece supplies it only if earlier ones had no icons.
                if (setIcon == null && item.ItemDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    setIcon = item.ItemDrop.m_itemData.m_shared.m_icons[0];
                }
                ItemKit.Add(item);
            }
            // An icon already on the effect is kept.
            if (SetBonus.m_icon == null)
            {
                SetBonus.m_icon = setIcon;
            }
            if (!armorFx)
            {
                return;
            }
            // Cloth simulation for the hood mesh and the tunic's skirt.
            if (ModelSwap.HasRigid("arm_barrowgrovehood"))
            {
                Fx.ArmorCloth.Register("MagicBarrowgroveHood_mesh", new Fx.ArmorCloth.Spec
                {
                    ClothFile = "arm_barrowgrovehood_cloth.gz", MaxDistance = 0.02f,
                    Restore = 0.6f, Shoulders = true
                });
            }
            // The tunic skirt is registered whenever the custom path ran, with ClothOn passed
            // along as its switch.
            Fx.ArmorCloth.Register("MagicBarrowgroveTunic_skin",
                CleanArmor.RobeSkirt("arm_barrowgrovetunic_cloth.gz", 0.8f, 0.13f, 0.11f, false), ClothOn);
        }

        /// <summary>Whether the tunic's cloth is switched on.</summary>
        private static bool ClothOn => CleanArmor.RobeCloth(
            "BlackForest.BarrowgroveVestments", "Barrowgrove");

        // A small noisy dark-blue hide texture, tiled over the vanilla body paint.
        private static Texture2D DarkHide()
        {
            // Built once, then reused by every DarkOver call.
            if (darkHide != null)
            {
                return darkHide;
            }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "barrowgrove_dark_hide" };
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[64 * 64];
            // A fixed seed gives the same speckle pattern on every run.
            var rng = new System.Random(7);
            for (var i = 0; i < px.Length; i++)
            {
                // n ranges from 0.85 up to 1.15. At n = 1 the pixel is (26, 33, 50); the largest
                // channel tops out near 57, well inside a byte.
                var n = 0.85f + (float)rng.NextDouble() * 0.3f;
                px[i] = new Color32((byte)(26 * n), (byte)(33 * n), (byte)(50 * n), 255);
            }
            tex.SetPixels32(px);
            // Apply(true) uploads the pixels and rebuilds the mipmaps.
            tex.Apply(true);
            darkHide = tex;
            return tex;
        }

        /// <summary>
        /// Replaces a texture's colour with the tiled dark hide while keeping its alpha. It returns
        /// null when there is no source or any step throws, and the caller then keeps the original
        /// texture.
        /// </summary>
        private static Texture2D DarkOver(Texture src)
        {
            if (src == null)
            {
                return null;
            }
            try
            {
                var w = src.width;
                var h = src.height;
                // Game textures are usually not CPU-readable, so the source is blitted into a
                // temporary render target and read back from there.
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                // The previous active render target is saved and restored around ReadPixels, which
                // reads from whichever target is active.
                var prev = RenderTexture.active;
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var readable = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_barrowgrove_dark" };
                readable.wrapMode = src.wrapMode;
                readable.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                var pix = readable.GetPixels32();
                var hide = DarkHide().GetPixels32();
                for (var i = 0; i < pix.Length; i++)
                {
                    // Pixel i sits at row i / w and column i % w; both wrap every 64 to tile the
                    // hide. For example, with w = 1024 and i = 1024*70 + 5, row 70 wraps to 6 and
                    // column 5 stays 5, giving hide[6*64 + 5] = hide[389].
                    var o = hide[(i / w % 64) * 64 + i % w % 64];
                    // Only the colour channels are replaced; the source alpha is kept, so any
                    // transparency in the source survives.
                    pix[i] = new Color32(o.r, o.g, o.b, pix[i].a);
                }
                readable.SetPixels32(pix);
                readable.Apply(true);
                return readable;
            }
            catch (Exception e)
            {
                Log.Warn("Barrowgrove body paint: could not darken " + src.name + ", keeping vanilla. " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a darkened copy of a vanilla item's armor material. It gives null when the
        /// prefab, its ItemDrop or its material is absent.
        /// </summary>
        private static Material PaintOf(string vanilla)
        {
            if (vanilla == null)
            {
                return null;
            }
            var copy = SpellFx.Vanilla(vanilla);
            var item = copy != null ? copy.GetComponent<ItemDrop>() : null;
            var material = item != null ? item.m_itemData.m_shared.m_armorMaterial : null;
            if (material == null)
            {
                return null;
            }
            // Working on a copy leaves the vanilla item's material untouched.
            var mat = new Material(material) { name = material.name + "_barrowgrove_dark" };
            foreach (var tex in mat.GetTexturePropertyNames())
            {
                var low = tex.ToLowerInvariant();
                // Normal, bump, metallic and emission maps are skipped. Only colour maps whose
                // property name mentions chest or legs are darkened.
                if (!low.Contains("bump") && !low.Contains("normal") && !low.Contains("metal") && !low.Contains("emis"))
                {
                    if (low.Contains("chest") || low.Contains("legs"))
                    {
                        var dark = DarkOver(mat.GetTexture(tex));
                        if (dark != null)
                        {
                            mat.SetTexture(tex, dark);
                        }
                    }
                }
            }
            // The tint is reset to white, so the darkened texture shows without an extra colour
            // multiply.
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }
            return mat;
        }

        // The tinted placeholder: the leggings hide their own skinned meshes and take the given
        // body paint; the armor material is tinted troll blue.
        private static void ArmorPlaceholder(CustomItem item, Material paint)
        {
            // Only the leggings with a paint material hide their own skinned meshes and take that
            // paint. Other pieces keep their existing material and only get tinted.
            var shared = item.ItemDrop.m_itemData.m_shared;
            if (item.ItemPrefab.name == Leggings && paint != null)
            {
                var skin = item.ItemPrefab.transform.Find("attach_skin");
                if (skin != null)
                {
                    foreach (var r in skin.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        r.enabled = false;
                    }
                }
                shared.m_armorMaterial = paint;
            }
            Placeholder.Tint(item.ItemPrefab.transform, TrollBlue, AmberGlow, 0.15f);
            if (shared.m_armorMaterial != null)
            {
                // The material is copied before being tinted troll blue and made matte, so the
                // source material is not changed.
                var mat = new Material(shared.m_armorMaterial) { name = shared.m_armorMaterial.name + "_barrowgrove" };
                if (mat.HasProperty("_Color"))
                {
                    mat.SetColor("_Color", TrollBlue);
                }
                ModelSwap.MakeMatte(mat);
                shared.m_armorMaterial = mat;
            }
        }

        /// <summary>
        /// The wisp eye broth, brewed at the cauldron: a food that also grants the wisp sight
        /// effect.
        /// </summary>
        private static void RegisterFood()
        {
            // Cauldron recipe at station level 1; it is the first recipe call here to pass false
            // rather than true.
            var cauldron = Cfg.Recipe("BlackForest.WispEyeBroth.Recipe", CraftingStations.Cauldron, 1,
                new[]
                {
                    ItemKit.R("GreydwarfEye", 1, 0), ItemKit.R("Blueberries", 4, 0),
                    ItemKit.R("Carrot", 2, 0), ItemKit.R(Amber, 1, 0)
                }, false);
            // Cloned from the carrot soup, then given the wisp sight effect on eating and a stack
            // of 10.
            var broth = ItemKit.Clone(Broth, "CarrotSoup", cauldron.Station, cauldron.Level.Value, cauldron.Requirements, s =>
            {
                s.m_consumeStatusEffect = WispSight;
                s.m_maxStackSize = 10;
                s.m_weight = 1f;
            });
            if (broth == null)
            {
                return;
            }
            Cfg.BindRecipe(broth, cauldron);
            var fs = broth.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                fs.m_food = BlackForestConfig.BrothHealth.Value;
                fs.m_foodStamina = BlackForestConfig.BrothStamina.Value;
                // The configured eitr passes through Balance.FoodEitr instead of being stored as
                // is.
                fs.m_foodEitr = Balance.FoodEitr(BlackForestConfig.BrothEitr.Value);
                fs.m_foodBurnTime = BlackForestConfig.BrothDuration.Value;
                fs.m_foodRegen = BlackForestConfig.BrothRegen.Value;
                // The craft amount can only be set once the item has a recipe object.
                if (broth.Recipe != null && broth.Recipe.Recipe != null)
                {
                    broth.Recipe.Recipe.m_amount = BlackForestConfig.BrothCraftAmount.Value;
                }
            });
            // When the model cannot be applied, the vanilla bowl is kept and tinted.
            if (!ModelSwap.ApplyRigid(broth.ItemPrefab, "itm_wispeyebroth",
                new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 1.5f }))
            {
                // No model: the vanilla bowl tinted blue.
                Placeholder.Tint(broth.ItemPrefab.transform, new Color(0.55f, 0.65f, 0.9f), WispGlow, 0.35f);
            }
            ModelSwap.SetIcon(broth.ItemDrop, "itm_wispeyebroth");
            ItemKit.Add(broth);
        }

        /// <summary>
        /// The tier 2 grimoire and its two Black Forest pages, Amber Entomb and Barrow Lantern.
        /// </summary>
        private static void RegisterGrimoire()
        {
            // The tier 2 book requires the Elder's trophy and is crafted at a level 3 workbench.
            var grimoire = Cfg.Recipe("Grimoire.Tier2.Recipe", CraftingStations.Workbench, 3,
                new[]
                {
                    ItemKit.R("TrophyTheElder", 1, 0),
                    ItemKit.R(Amber, 8, 0), ItemKit.R("TrollHide", 4, 0), ItemKit.R("Bronze", 2, 0)
                }, false);
            var tier = new GrimoireBook.Tier
            {
                Prefab = GrimoireBook.Tier2, Stem = "itm_grimoire2", Level = 2,
                PassiveText = "$magic_grimoire2_passive",
                Station = grimoire.Station, StationLevel = grimoire.Level.Value,
                Recipe = grimoire.Requirements,
                OnRegistered = book => Cfg.BindRecipe(book, grimoire)
            };
            GrimoireBook.AddTier(tier);
            // The tier fields come from the config and are pushed to the book through ApplyTier
            // each time this block runs.
            Cfg.Live(() =>
            {
                tier.Slots = BlackForestConfig.Tier2Slots.Value;
                tier.EitrRegen = BlackForestConfig.Tier2EitrRegen.Value;
                tier.FreeCastAfter = BlackForestConfig.Tier2FreeCast.Value;
                GrimoireBook.ApplyTier(tier);
            });
            // Each page ties one spell id to its own recipe section and an icon file.
            Page(PageAmberEntomb, BlackForestSpells.AmberEntomb.Id,
                "BlackForest.PageAmberEntomb.Recipe",
                new[] { ItemKit.R(Amber, 3, 0), ItemKit.R("Resin", 6, 0), ItemKit.R("AncientSeed", 1, 0) }, "itm_pageamberentomb_icon.png");
            Page(PageBarrowLantern, BlackForestSpells.BarrowLantern.Id,
                "BlackForest.PageBarrowLantern.Recipe",
                new[] { ItemKit.R(Amber, 3, 0), ItemKit.R("BoneFragments", 6, 0), ItemKit.R("GreydwarfEye", 2, 0) }, "itm_pagebarrowlantern_icon.png");
        }

        private static void Page(string prefab, string spell, string section,
            RequirementConfig[] recipe, string icon)
        {
            var rc = Cfg.Recipe(section, CraftingStations.Workbench, 3, recipe, false);
            // AddPage builds the page item; its result is bound straight to the recipe config.
            Cfg.BindRecipe(GrimoireBook.AddPage(prefab, spell, rc.Station, rc.Level.Value,
                rc.Requirements, icon), rc);
        }

        /// <summary>
        /// Static initializers run in textual order, so these colours must stay above the palettes
        /// below, which copy AmberGlow. If they were moved below the palettes, each palette's Glow
        /// would read the default clear colour.
        /// </summary>
        internal static readonly Color AmberColor = new Color(1f, 0.62f, 0.2f);
        internal static readonly Color AmberGlow = new Color(1f, 0.55f, 0.14f);
        /// <summary>
        /// Used for the wand, the aura fallback and the broth tint.
        /// </summary>
        internal static readonly Color WispGlow = new Color(0.55f, 1f, 0.86f);
        /// <summary>
        /// The body tint of the armor placeholder and of its material copy.
        /// </summary>
        internal static readonly Color TrollBlue = new Color(0.45f, 0.58f, 0.78f);

        // The set's palette for the recoloured mage placeholders.
        internal static readonly MageRecolor.Palette MagePalette = new MageRecolor.Palette
        {
            Name = "barrowgrove",
            ClothDark = new Color(0.05f, 0.07f, 0.14f), ClothLight = new Color(0.24f, 0.32f, 0.5f),
            TrimDark = new Color(0.42f, 0.27f, 0.12f), TrimLight = new Color(0.88f, 0.63f, 0.32f),
            Metal = new Color(0.13f, 0.1f, 0.08f),
            Glow = AmberGlow
        };

        // The set's palette for pieces that keep a vanilla look.
        internal static readonly VanillaRecolor.Palette VanillaPalette = new VanillaRecolor.Palette
        {
            Name = "barrowgrove_v",
            ClothDark = new Color(0.05f, 0.07f, 0.14f), ClothLight = new Color(0.24f, 0.32f, 0.5f),
            SecDark = new Color(0.22f, 0.13f, 0.06f), SecLight = new Color(0.62f, 0.42f, 0.2f),
            TrimDark = new Color(0.42f, 0.27f, 0.12f), TrimLight = new Color(0.88f, 0.63f, 0.32f),
            Metal = new Color(0.13f, 0.1f, 0.08f),
            Accent = new Color(1f, 0.55f, 0.14f),
            Glow = AmberGlow
        };

        /// <summary>
        /// One armor piece's settings, read by the RegisterArmor loop and captured by its
        /// callbacks.
        /// </summary>
        private class Piece
        {
            public string Prefab;
            /// <summary>
            /// The clone source by default; PlaceholderBase replaces it when the mage look is
            /// chosen.
            /// </summary>
            public string Base;
            public string PlaceholderBase;
            /// <summary>
            /// The asset name stem for the piece's mesh, icon, cloth and matte list entries.
            /// </summary>
            public string Stem;
            /// <summary>
            /// The vanilla prefab whose armor material PaintOf darkens; null for the hood.
            /// </summary>
            public string Paint;
            public string Section;
            /// <summary>
            /// Handed to ArmorVisuals.Apply when the vanilla look is chosen.
            /// </summary>
            public string Look;
            /// <summary>
            /// Chooses rigid over skinned meshes and halves the per-level armor.
            /// </summary>
            public bool Helmet;
            /// <summary>
            /// A live config entry; its Value is read in the piece's Live block.
            /// </summary>
            public ConfigEntry<float> Armor;
            public float Weight;
            public RequirementConfig[] Recipe;
        }
    }
}
