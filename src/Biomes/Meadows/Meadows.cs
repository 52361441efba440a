/*
 * Registers the Meadows content: config and translations, three status effects, a crystal that
 * Eikthyr drops, a wand, a staff, a three-piece armor set, a tea food, a first grimoire tier and
 * two spell pages. Register runs the steps in a fixed order because later steps read what earlier
 * ones build. The effects must exist before the armor and tea point at SetBonus and WarmHoney, and
 * MeadowsSpells must be registered before the wand and staff read its projectile and eitr costs.
 * Config-driven stats are written inside closures passed to Cfg.Live, which capture each item's
 * shared data. Every model step tries ModelSwap first and falls back to Placeholder tinting and
 * lights when that call returns false.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelneNia.Fx;
using TelneNia.Grimoire;
using TelneNia.Items;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Meadows
{
    /// <summary>
    /// Static holder for the Meadows prefab names, colors and effects, plus the registration steps
    /// that use them.
    /// </summary>
    internal static class Meadows
    {
        /// <summary>
        /// Prefab names for the items created below; Dawnquartz is also a crafting ingredient in
        /// almost every recipe in this class.
        /// </summary>
        public const string Dawnquartz = "MagicDawnquartz";
        public const string Wand = "MagicDawnfeatherWand";
        /// <summary>
        /// Older prefab names that RegisterWand maps onto Wand through LegacyNames.
        /// </summary>
        public const string LegacyThistlethornWand = "MagicThistlethornWand";
        public const string LegacyDawnbriarWand = "MagicDawnbriarWand";
        public const string Staff = "MagicStagcrownStaff";
        public const string Tea = "MagicHoneyedTea";
        public const string Hood = "MagicHerdwardHood";
        public const string Tunic = "MagicHerdwardTunic";
        public const string Leggings = "MagicHerdwardLeggings";
        public const string PageHartsBound = "MagicPageHartsBound";
        public const string PageHivecall = "MagicPageHivecall";
        /// <summary>
        /// Shared set name written into each armor piece, so the game groups them for the set
        /// bonus.
        /// </summary>
        public const string SetName = "MagicSetHerdward";

        /// <summary>
        /// DawnColor tints the crystal placeholder, and DawnGlow is the glow and light color used
        /// on every weapon and placeholder here.
        /// </summary>
        internal static readonly Color DawnColor = new Color(1f, 0.74f, 0.50f);
        internal static readonly Color DawnGlow = new Color(1f, 0.62f, 0.32f);

        /// <summary>
        /// Colors handed to ArmorVisuals.Apply when the armor uses the vanilla mage look instead of
        /// its own models.
        /// </summary>
        internal static readonly VanillaRecolor.Palette VanillaPalette = new VanillaRecolor.Palette
        {
            Name = "herdward_v",
            ClothDark = new Color(0.30f, 0.20f, 0.12f),
            ClothLight = new Color(0.70f, 0.55f, 0.38f),
            SecDark = new Color(0.12f, 0.20f, 0.08f),
            SecLight = new Color(0.38f, 0.50f, 0.25f),
            TrimDark = new Color(0.70f, 0.64f, 0.50f),
            TrimLight = new Color(0.95f, 0.92f, 0.82f),
            Metal = new Color(0.10f, 0.08f, 0.06f),
            Accent = new Color(1f, 0.62f, 0.32f),
            Glow = DawnGlow
        };

        /// <summary>
        /// These stay null until RegisterEffects runs; RegisterArmor and RegisterFood assign them
        /// to items, so they must be created first.
        /// </summary>
        internal static SE_Stats SetBonus;
        internal static SE_Stats Bleed;
        internal static SE_Stats WarmHoney;

        /// <summary>
        /// The order matters: effects come before the armor and food that reference them, and
        /// MeadowsSpells comes before the weapons that read DartProjectile and the spell eitr
        /// costs.
        /// </summary>
        public static void Register()
        {
            MeadowsConfig.Bind();
            MeadowsTranslations.Register();
            MeadowsFx.Define();
            RegisterEffects();
            RegisterCrystal();
            MeadowsSpells.Register();
            RegisterWand();
            RegisterStaff();
            RegisterArmor();
            RegisterFood();
            RegisterGrimoire();
        }

        private static void RegisterEffects()
        {
            // Bleed ticks once per second, and its per-tick health loss is set from config in the
            // Cfg.Live block below.
            Bleed = ItemKit.MakeEffect<SE_Stats>("MagicBleed", se =>
            {
                se.m_tickInterval = 1f;
                se.m_healthPerTickMinHealthPercentage = 0f;
            });
            SetBonus = ItemKit.MakeEffect<SE_Stats>("MagicHerdward", se =>
            {
                // The aura config is read inside this setup callback, not in the Cfg.Live block,
                // so it only decides whether start effects are attached when the callback runs.
                GameObject line = MeadowsConfig.HerdwardAura.Value
                    ? SpellFx.LocalEffectPrefab("MagicFx_HerdwardAura", "vfx_herdward_setbonus", null, 0f)
                    : null;
                // LocalEffectPrefab can yield null, and in that case the set bonus simply has no
                // start effect.
                if (line != null)
                {
                    se.m_startEffects = SpellFx.Effects(line);
                }
            });
            // WarmHoney needs no setup here; its duration and regen come only from the live config
            // block.
            WarmHoney = ItemKit.MakeEffect<SE_Stats>("MagicWarmHoney", null);

            Cfg.Live(() =>
            {
                // Config holds positive amounts and fractions, and this block turns them into
                // effect fields.
                Bleed.m_ttl = MeadowsConfig.BleedDuration.Value;
                // Negated so a positive configured bleed drains health: BleedPerTick 2 gives -2
                // health each one-second tick.
                Bleed.m_healthPerTick = -MeadowsConfig.BleedPerTick.Value;
                // Config stores the bonus as a fraction: SetEitrRegen 0.25 gives a multiplier of
                // 1.25. HoneyEitrRegen below works the same way.
                SetBonus.m_eitrRegenMultiplier = 1f + MeadowsConfig.SetEitrRegen.Value;
                WarmHoney.m_ttl = MeadowsConfig.HoneyDuration.Value;
                WarmHoney.m_eitrRegenMultiplier = 1f + MeadowsConfig.HoneyEitrRegen.Value;
            });
        }

        private static void RegisterCrystal()
        {
            // Clones the vanilla Crystal item with no station, level 0 and no requirements, so the
            // only source set up here is Eikthyr's drop.
            CustomItem item = ItemKit.Clone(Dawnquartz, "Crystal", null, 0, null, s =>
            {
                s.m_maxStackSize = 50;
                s.m_weight = 0.5f;
                s.m_value = 0;
                s.m_teleportable = true;
            });

            // Tries the bundled crystal model; if it can't be applied, the vanilla crystal is
            // tinted in dawn colors instead.
            if (!ModelSwap.ApplyRigid(item.ItemPrefab, "itm_dawnquartz", new ModelSwap.Rigid
                {
                    Parent = "",
                    HideAll = true,
                    ReplaceColliders = true,
                    Emission = 2f
                }))
            {
                Placeholder.Tint(item.ItemPrefab.transform, DawnColor, DawnGlow, 1.2f);
            }
            ModelSwap.SetIcon(item.ItemDrop, "itm_dawnquartz");
            ItemKit.Add(item);

            // Looks up the boss prefab so Dawnquartz can be added to its drop table; if the prefab
            // or its CharacterDrop is missing, only a warning is logged.
            GameObject eik = SpellFx.Vanilla("Eikthyr");
            CharacterDrop drops = eik != null ? eik.GetComponent<CharacterDrop>() : null;
            if (drops != null)
            {
                // Drops on every kill, and the boss level doesn't scale the amount.
                CharacterDrop.Drop drop = new CharacterDrop.Drop
                {
                    m_prefab = item.ItemPrefab,
                    m_chance = 1f,
                    m_levelMultiplier = false
                };
                // The same drop object is kept in the closure, so later config reads change the
                // amounts of the entry already in the table.
                drops.m_drops.Add(drop);
                Cfg.Live(() =>
                {
                    drop.m_amountMin = MeadowsConfig.EikthyrMin.Value;
                    // Max keeps the range valid: EikthyrMin 3 with EikthyrMax 1 gives exactly 3.
                    drop.m_amountMax = Mathf.Max(MeadowsConfig.EikthyrMin.Value,
                        MeadowsConfig.EikthyrMax.Value);
                });
            }
            else
            {
                Log.Warn("Meadows: Eikthyr's drop table not found, no Dawnquartz from the boss");
            }
        }

        private static void RegisterWand()
        {
            // The recipe's station, level and requirements come from the config section named
            // here, with these values as defaults.
            Cfg.RecipeCfg recipe = Cfg.Recipe("Meadows.DawnfeatherWand.Recipe",
                CraftingStations.Workbench, 1,
                new[]
                {
                    ItemKit.R("Wood", 6, 3), ItemKit.R(Dawnquartz, 3, 2),
                    ItemKit.R("Flint", 3, 1), ItemKit.R("Feathers", 2, 1)
                }, true);

            // Starts from the vanilla fire staff and turns it into a one-handed elemental wand
            // that fires MeadowsSpells.DartProjectile.
            CustomItem item = ItemKit.Clone(Wand, "StaffFireball", recipe.Station,
                recipe.Level.Value, recipe.Requirements, s =>
                {
                    s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                    s.m_skillType = Skills.SkillType.ElementalMagic;
                    s.m_weight = 1f;
                    s.m_maxQuality = 4;
                    s.m_attackForce = 10f;
                    s.m_maxDurability = 150f;
                    s.m_durabilityPerLevel = 50f;
                    s.m_useDurabilityDrain = 1f;
                    // s.m_attack is changed in place through this local, so these edits land on
                    // the clone's primary attack.
                    Attack primary = s.m_attack;
                    primary.m_attackType = Attack.AttackType.Projectile;
                    primary.m_attackProjectile = MeadowsSpells.DartProjectile;
                    primary.m_projectileAccuracy = 1f;
                    primary.m_projectileAccuracyMin = 3f;
                    primary.m_projectiles = 1;
                    primary.m_projectileBursts = 1;
                    primary.m_speedFactor = 0.6f;
                    primary.m_raiseSkillAmount = 1f;
                    // Makes sure a secondary attack object exists before its animation is set to
                    // an empty name.
                    s.m_secondaryAttack = s.m_secondaryAttack ?? new Attack();
                    s.m_secondaryAttack.m_attackAnimation = "";
                });
            // Clone can return null; the wand is then skipped entirely.
            if (item == null) return;
            Cfg.BindRecipe(item, recipe);

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                // Fresh DamageTypes are built on each update, so any damage the cloned fire staff
                // had is dropped and only pierce remains.
                shared.m_damages = new HitData.DamageTypes { m_pierce = MeadowsConfig.DartPierce.Value };
                shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = MeadowsConfig.DartPiercePerLevel.Value };
                shared.m_attack.m_attackEitr = MeadowsConfig.DartEitr.Value;
                shared.m_attack.m_projectileVel = MeadowsConfig.DartSpeed.Value;
                // Minimum and maximum velocity are set to the same value, so every dart leaves at
                // exactly DartSpeed.
                shared.m_attack.m_projectileVelMin = MeadowsConfig.DartSpeed.Value;
            });

            // Both older wand names resolve to the current Dawnfeather wand.
            LegacyNames.Add(LegacyThistlethornWand, Wand);
            LegacyNames.Add(LegacyDawnbriarWand, Wand);

            // Turns off the cloned fire staff's particles and lights before the new model and glow
            // are added.
            StripStaffFx(item.ItemPrefab);
            ModelSwap.Matte.Add("wpn_dawnfeatherwand");
            if (ModelSwap.ApplyRigid(item.ItemPrefab, "wpn_dawnfeatherwand", new ModelSwap.Rigid { Emission = 2f }))
            {
                TipLight(item.ItemPrefab, "wpn_dawnfeatherwand", 1.6f, 0.8f);
            }
            else
            {
                Transform attach = item.ItemPrefab.transform.Find("attach");
                if (attach != null)
                {
                    foreach (Transform c in attach)
                    {
                        // Scales each direct child of attach to 45 percent of its size.
                        c.localScale *= 0.45f;
                    }
                    Placeholder.Tint(attach, new Color(0.55f, 0.75f, 0.45f), DawnGlow, 0.6f);
                    Placeholder.AddLight(attach, DawnGlow, 1.6f, 0.8f, Placeholder.TopOf(attach));
                }
            }
            ModelSwap.SetIcon(item.ItemDrop, "wpn_dawnfeatherwand");
            // Adds the idle tip effect, the tip marker, size tracking and the equip effect.
            WeaponFx(item, "wpn_dawnfeatherwand", "vfx_thistlethorn_tip_idle",
                "vfx_thistlethorn_equip", "sfx_wand_equip");
            // Registered by the item's display-name token, not by prefab name.
            SpellBook.MarkWand(item.ItemDrop.m_itemData.m_shared.m_name);
            // Swaps the vanilla fire staff attack clip for this wand's clip, with TriggerTime 0.42
            // passed along with it.
            WeaponAnimations.Register(Wand, new[]
            {
                new WeaponAnimations.Swap
                {
                    VanillaClip = "Fireball Staff Attacks (1)",
                    OurClip = "anim_wand_brambledart",
                    TriggerTime = 0.42f
                }
            });
            // The item is added only after all of its setup is done.
            ItemKit.Add(item);
        }

        /// <summary>
        /// Disables emission and the renderer of every particle system under the prefab, inactive
        /// ones included, and every Light too. The components stay on the prefab but stop showing
        /// anything.
        /// </summary>
        internal static void StripStaffFx(GameObject prefab)
        {
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = false;
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = false;
            }
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
        }

        /// <summary>
        /// Adds a glow light at the weapon tip. It does nothing without an attach child or when
        /// WeaponGlow is off, and it uses the tip stored in "&lt;stem&gt;_tip.txt" when present,
        /// else the top of attach.
        /// </summary>
        private static void TipLight(GameObject prefab, string stem, float range, float intensity)
        {
            Transform attach = prefab.transform.Find("attach");
            if (attach == null || !MeadowsConfig.WeaponGlow.Value) return;
            Vector3 tip = EmbeddedAssets.ReadVector(stem + "_tip.txt") ?? Placeholder.TopOf(attach);
            Placeholder.AddLight(attach, DawnGlow, range, intensity, tip);
        }

        /// <summary>
        /// Sets up the visual extras shared by the wand and staff. The tip position comes from the
        /// stem's embedded tip file, else the top of attach, else the origin when there is no
        /// attach.
        /// </summary>
        internal static void WeaponFx(CustomItem item, string stem, string idleVfx,
            string equipVfx, string equipClip)
        {
            Transform attach = item.ItemPrefab.transform.Find("attach");
            Vector3 tip = EmbeddedAssets.ReadVector(stem + "_tip.txt")
                          ?? (attach != null ? Placeholder.TopOf(attach) : Vector3.zero);
            // Only the idle particle effect depends on WeaponGlow; the tip marker and size
            // tracking are always set.
            if (MeadowsConfig.WeaponGlow.Value)
            {
                SpellFx.AttachIdle(attach, idleVfx, tip);
            }
            WeaponTip.Mark(attach, tip);
            WandSize.Track(item.ItemPrefab);
            GameObject line = SpellFx.LocalEffectPrefab(
                "MagicFx_" + stem + "_equip", equipVfx, equipClip, 3f);
            // The vanilla equip effect is replaced only when the custom effect prefab could be
            // built.
            if (line != null)
            {
                item.ItemDrop.m_itemData.m_shared.m_equipEffect = SpellFx.Effects(line);
            }
        }

        private static void RegisterStaff()
        {
            // Falls back to "staff_fireball" unless the vanilla StaffShield provides a non-empty
            // attack animation, which then drives the staff's secondary cast.
            string shieldAnim = "staff_fireball";
            {
                GameObject shieldRef = SpellFx.Vanilla("StaffShield");
                ItemDrop shieldDrop = shieldRef != null ? shieldRef.GetComponent<ItemDrop>() : null;
                if (shieldDrop != null &&
                    !string.IsNullOrEmpty(shieldDrop.m_itemData.m_shared.m_attack.m_attackAnimation))
                {
                    shieldAnim = shieldDrop.m_itemData.m_shared.m_attack.m_attackAnimation;
                }
            }

            Cfg.RecipeCfg recipe = Cfg.Recipe("Meadows.StagcrownStaff.Recipe",
                CraftingStations.Workbench, 2,
                new[]
                {
                    ItemKit.R("Wood", 10, 5), ItemKit.R("HardAntler", 1, 1),
                    ItemKit.R(Dawnquartz, 6, 3), ItemKit.R("LeatherScraps", 2, 1)
                }, true);

            // Builds a blood-magic staff from the fire staff. It has no projectile and does blunt
            // melee damage, and its two attacks carry the eitr costs of HartsBound and Hivecall.
            CustomItem item = ItemKit.Clone(Staff, "StaffFireball", recipe.Station,
                recipe.Level.Value, recipe.Requirements, s =>
                {
                    s.m_skillType = Skills.SkillType.BloodMagic;
                    s.m_weight = 2.5f;
                    s.m_maxQuality = 4;
                    s.m_damages = new HitData.DamageTypes { m_blunt = 14f };
                    s.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 4f };
                    s.m_maxDurability = 200f;
                    s.m_durabilityPerLevel = 50f;
                    Attack primary = s.m_attack;
                    // Attack type None with no projectile, so using the attack fires nothing by
                    // itself.
                    primary.m_attackType = Attack.AttackType.None;
                    primary.m_attackProjectile = null;
                    primary.m_attackEitr = MeadowsSpells.HartsBound.Eitr;
                    primary.m_speedFactor = 0.4f;
                    // Cloned after the primary edits, so the secondary keeps type None and the 0.4
                    // speed factor and only changes animation and eitr cost.
                    Attack secondary = primary.Clone();
                    secondary.m_attackAnimation = shieldAnim;
                    secondary.m_attackEitr = MeadowsSpells.Hivecall.Eitr;
                    s.m_secondaryAttack = secondary;
                });
            if (item == null) return;
            Cfg.BindRecipe(item, recipe);

            {
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // Re-reads both spell costs on each update; the secondary is null-checked because
                // it is written through shared data.
                Cfg.Live(() =>
                {
                    shared.m_attack.m_attackEitr = MeadowsSpells.HartsBound.Eitr;
                    if (shared.m_secondaryAttack != null)
                        shared.m_secondaryAttack.m_attackEitr = MeadowsSpells.Hivecall.Eitr;
                });
            }

            StripStaffFx(item.ItemPrefab);
            ModelSwap.Matte.Add("wpn_stagcrownstaff");
            if (ModelSwap.ApplyRigid(item.ItemPrefab, "wpn_stagcrownstaff", new ModelSwap.Rigid { Emission = 2f }))
            {
                TipLight(item.ItemPrefab, "wpn_stagcrownstaff", 2.2f, 1f);
                {
                    // The extra focus model is added only when its tip file exists, placed at that
                    // position and kept alongside the staff model.
                    Vector3? focusTip = EmbeddedAssets.ReadVector("wpn_stagcrownfocus_tip.txt");
                    if (focusTip.HasValue)
                    {
                        if (ModelSwap.ApplyRigid(item.ItemPrefab, "wpn_stagcrownfocus",
                                new ModelSwap.Rigid
                                {
                                    Emission = 2.6f,
                                    KeepOthers = true,
                                    ReplaceColliders = false,
                                    Name = "MagicFocus",
                                    LocalPosition = focusTip.Value
                                }))
                        {
                            // This path expects ApplyRigid to put the named MagicFocus object
                            // under attach, and Hover is added there.
                            item.ItemPrefab.transform.Find("attach/MagicFocus").gameObject
                                .AddComponent<TelneNia.Fx.Hover>();
                        }
                    }
                }
            }
            else
            {
                Transform attach = item.ItemPrefab.transform.Find("attach");
                if (attach != null)
                {
                    Placeholder.Tint(attach, new Color(0.85f, 0.78f, 0.6f), DawnGlow, 0.5f);
                    Placeholder.AddLight(attach, DawnGlow, 2.2f, 1f, Placeholder.TopOf(attach));
                }
            }
            ModelSwap.SetIcon(item.ItemDrop, "wpn_stagcrownstaff");
            WeaponFx(item, "wpn_stagcrownstaff", "vfx_stagcrown_crown_idle",
                "vfx_stagcrown_equip", "sfx_staff_equip");

            // Binds the two spells to the staff by display-name token, in the same order as the
            // primary and secondary eitr costs set above.
            SpellBook.Bind(item.ItemDrop.m_itemData.m_shared.m_name,
                MeadowsSpells.HartsBound.Id, MeadowsSpells.Hivecall.Id);
            ItemKit.Add(item);
        }

        /// <summary>
        /// Describes one armor piece: the new prefab, the vanilla item it clones, the vanilla look
        /// for vanilla mode, the asset stem, its config section, whether it is the helmet, its
        /// armor config entry, its weight and its default recipe.
        /// </summary>
        private class Piece
        {
            public string Prefab;
            public string Base;
            public string Stem;
            public string Paint;
            public string Section;
            public string Look;
            public bool Helmet;
            public ConfigEntry<float> Armor;
            public float Weight;
            public RequirementConfig[] Recipe;
        }

        private static void RegisterArmor()
        {
            // Decides once, for all three pieces, whether they try the recolored vanilla mage
            // look.
            bool vanilla = ArmorVisuals.UseVanilla("Herdward", false, "mage hood, mage robe, mage shoes");
            // Becomes true once any piece takes the custom-model path; the cloth setup at the end
            // runs only then.
            bool mod = false;
            Piece[] pieces =
            {
                new Piece { Prefab = Hood, Base = "HelmetLeather", Look = "HelmetMage", Stem = "arm_herdwardhood",
                    Section = "Meadows.HerdwardHood.Recipe", Helmet = true, Armor = MeadowsConfig.HoodArmor, Weight = 1f,
                    Recipe = new[] { ItemKit.R("DeerHide", 3, 2), ItemKit.R("LeatherScraps", 4, 2), ItemKit.R(Dawnquartz, 2, 1) } },
                new Piece { Prefab = Tunic, Base = "ArmorLeatherChest", Look = "ArmorMageChest", Stem = "arm_herdwardtunic",
                    Paint = "ArmorLeatherChest",
                    Section = "Meadows.HerdwardTunic.Recipe", Armor = MeadowsConfig.TunicArmor, Weight = 4f,
                    Recipe = new[] { ItemKit.R("DeerHide", 5, 2), ItemKit.R("LeatherScraps", 6, 3), ItemKit.R("Feathers", 2, 1), ItemKit.R(Dawnquartz, 3, 1) } },
                new Piece { Prefab = Leggings, Base = "ArmorIronLegs", Look = "ArmorMageLegs", Stem = "arm_herdwardleggings", Paint = "ArmorLeatherLegs",
                    Section = "Meadows.HerdwardLeggings.Recipe", Armor = MeadowsConfig.LeggingsArmor, Weight = 4f,
                    Recipe = new[] { ItemKit.R("DeerHide", 4, 2), ItemKit.R("LeatherScraps", 5, 2), ItemKit.R(Dawnquartz, 2, 1) } }
            };

            // Holds the first icon found, which becomes the set bonus icon if that effect has
            // none.
            Sprite icon = null;
            foreach (Piece p in pieces)
            {
                Cfg.RecipeCfg recipe = Cfg.Recipe(p.Section, CraftingStations.Workbench, 1,
                    p.Recipe, true);
                CustomItem item = ItemKit.Clone(p.Prefab, p.Base, recipe.Station,
                    recipe.Level.Value, recipe.Requirements, s =>
                    {
                        s.m_weight = p.Weight;
                        s.m_maxQuality = 4;
                        s.m_movementModifier = 0f;
                        s.m_damageModifiers = ItemKit.NoMods();
                        s.m_equipStatusEffect = null;
                        s.m_setName = SetName;
                        // Set size equals the array length, so all three pieces are needed for
                        // SetBonus, even if one of them failed to clone.
                        s.m_setSize = pieces.Length;
                        s.m_setStatusEffect = SetBonus;
                    });
                if (item == null) continue;
                Cfg.BindRecipe(item, recipe);

                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                Cfg.Live(() =>
                {
                    shared.m_armor = p.Armor.Value;
                    // The helmet gets half the per-level armor: ArmorPerLevel 2 gives the hood 1
                    // and the tunic and leggings 2.
                    shared.m_armorPerLevel = MeadowsConfig.ArmorPerLevel.Value * (p.Helmet ? 0.5f : 1f);
                    shared.m_eitrRegenModifier = MeadowsConfig.PieceEitrRegen.Value;
                    shared.m_movementModifier = MeadowsConfig.MovementModifier.Value;
                });

                ModelSwap.Matte.Add(p.Stem);
                // In vanilla mode a successful Apply finishes the piece here; if Apply fails, the
                // piece falls through to the custom-model path.
                if (vanilla &&
                    ArmorVisuals.Apply(item, p.Look, VanillaPalette, p.Helmet, "keeping the custom look"))
                {
                    if (icon == null && item.ItemDrop.m_itemData.m_shared.m_icons.Length > 0)
                    {
                        icon = item.ItemDrop.m_itemData.m_shared.m_icons[0];
                    }
                    ItemKit.Add(item);
                    continue;
                }
                mod = true;
                CleanArmor.DoubleSide.Add(p.Stem);
                // The hood uses a rigid model swap, and the tunic and leggings use skinned meshes.
                bool replaced = p.Helmet
                    ? ModelSwap.ApplyRigid(item.ItemPrefab, p.Stem, new ModelSwap.Rigid { Emission = 1.5f })
                    : ModelSwap.ApplySkinned(item.ItemPrefab, p.Stem, 1.5f);
                if (!replaced)
                {
                    // No custom model could be applied, so the piece is tinted as a placeholder.
                    ArmorPlaceholder(item);
                }
                else if (!p.Helmet)
                {
                    // Only body pieces with a replaced model get a painted body material; the flag
                    // marks whether it is the leggings.
                    item.ItemDrop.m_itemData.m_shared.m_armorMaterial =
                        CleanArmor.BodyPaint(p.Stem, p.Prefab == Leggings);
                }
                if (replaced && !p.Helmet)
                {
                    // Body pieces whose model was replaced register to hide the matching part of
                    // the body, as legs or chest.
                    if (p.Prefab == Leggings) BodyHide.RegisterLegs(p.Prefab);
                    else BodyHide.RegisterChest(p.Prefab);
                }
                ModelSwap.SetIcon(item.ItemDrop, p.Stem);
                if (icon == null && item.ItemDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    icon = item.ItemDrop.m_itemData.m_shared.m_icons[0];
                }
                ItemKit.Add(item);
            }
            // A set bonus icon that already exists is kept; otherwise it takes the first piece
            // icon, which may still be null.
            if (SetBonus.m_icon == null)
            {
                SetBonus.m_icon = icon;
            }

            if (!mod) return;
            // Cloth settings for the custom tunic and hood meshes, looked up by these object
            // names.
            ArmorCloth.Register("MagicHerdwardTunic_skin", new ArmorCloth.Spec
            {
                ClothFile = "arm_herdwardtunic_cloth.gz", MaxDistance = 0.045f, Restore = 0.45f,
                Legs = true, Arms = true, Shoulders = true
            });
            ArmorCloth.Register("MagicHerdwardHood_mesh", new ArmorCloth.Spec
            {
                ClothFile = "arm_herdwardhood_cloth.gz", MaxDistance = 0.02f, Restore = 0.6f,
                Shoulders = true
            });
        }

        /// <summary>
        /// Tints the cloned armor green and copies its armor material, so the color change goes on
        /// a new material named with "_herdward" and not on the one the clone referenced.
        /// </summary>
        private static void ArmorPlaceholder(CustomItem item)
        {
            Color woven = new Color(0.62f, 0.78f, 0.48f);
            Placeholder.Tint(item.ItemPrefab.transform, woven, null, 1.5f);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            if (shared.m_armorMaterial != null)
            {
                Material m = new Material(shared.m_armorMaterial)
                {
                    name = shared.m_armorMaterial.name + "_herdward"
                };
                // Shaders without a _Color property get the copied material unchanged.
                if (m.HasProperty("_Color")) m.SetColor("_Color", woven);
                shared.m_armorMaterial = m;
            }
        }

        private static void RegisterFood()
        {
            Cfg.RecipeCfg recipe = Cfg.Recipe("Meadows.HoneyedTea.Recipe",
                CraftingStations.Workbench, 1,
                new[] { ItemKit.R("Honey", 1, 0), ItemKit.R("Dandelion", 3, 0), ItemKit.R("Raspberry", 4, 0) },
                false);

            // Cloned from the vanilla jam, and eating it applies WarmHoney.
            CustomItem item = ItemKit.Clone(Tea, "QueensJam", recipe.Station,
                recipe.Level.Value, recipe.Requirements, s =>
                {
                    s.m_consumeStatusEffect = WarmHoney;
                    s.m_maxStackSize = 10;
                    s.m_weight = 0.5f;
                });
            if (item == null) return;
            Cfg.BindRecipe(item, recipe);

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                shared.m_food = MeadowsConfig.TeaHealth.Value;
                shared.m_foodStamina = MeadowsConfig.TeaStamina.Value;
                // The configured eitr is passed through Balance.FoodEitr instead of being used
                // directly.
                shared.m_foodEitr = Balance.FoodEitr(MeadowsConfig.TeaEitr.Value);
                shared.m_foodBurnTime = MeadowsConfig.TeaDuration.Value;
                shared.m_foodRegen = MeadowsConfig.TeaRegen.Value;
                // The crafted amount is set only when the item really has a recipe object.
                if (item.Recipe != null && item.Recipe.Recipe != null)
                {
                    item.Recipe.Recipe.m_amount = MeadowsConfig.TeaCraftAmount.Value;
                }
            });

            if (!ModelSwap.ApplyRigid(item.ItemPrefab, "itm_honeyedtea", new ModelSwap.Rigid
                {
                    Parent = "",
                    HideAll = true,
                    ReplaceColliders = true
                }))
            {
                Placeholder.Tint(item.ItemPrefab.transform, new Color(1f, 0.82f, 0.45f),
                    new Color(1f, 0.60f, 0.20f), 0.4f);
            }
            ModelSwap.SetIcon(item.ItemDrop, "itm_honeyedtea");
            ItemKit.Add(item);
        }

        private static void RegisterGrimoire()
        {
            // Defines the first grimoire tier; its recipe is bound when GrimoireBook reports the
            // item as registered.
            Cfg.RecipeCfg rc = Cfg.Recipe("Grimoire.Tier1.Recipe", CraftingStations.Workbench, 2,
                new[]
                {
                    ItemKit.R("LeatherScraps", 8, 0), ItemKit.R("DeerHide", 4, 0),
                    ItemKit.R(Dawnquartz, 6, 0), ItemKit.R("HardAntler", 2, 0)
                }, false);
            GrimoireBook.Tier tier = new GrimoireBook.Tier
            {
                Prefab = GrimoireBook.Tier1,
                Stem = "itm_grimoire1",
                Level = 1,
                Station = rc.Station,
                StationLevel = rc.Level.Value,
                Recipe = rc.Requirements,
                OnRegistered = item => Cfg.BindRecipe(item, rc)
            };
            GrimoireBook.AddTier(tier);
            // Slots and eitr regen come from config, and ApplyTier pushes the updated tier values
            // out.
            Cfg.Live(() =>
            {
                tier.Slots = MeadowsConfig.Tier1Slots.Value;
                tier.EitrRegen = MeadowsConfig.Tier1EitrRegen.Value;
                GrimoireBook.ApplyTier(tier);
            });

            // Two spell pages, one for each staff spell, each with its own recipe section and icon
            // file.
            Page(PageHartsBound, MeadowsSpells.HartsBound.Id, "Meadows.PageHartsBound.Recipe",
                new[] { ItemKit.R(Dawnquartz, 3, 0), ItemKit.R("HardAntler", 1, 0), ItemKit.R("DeerHide", 1, 0) },
                "itm_pagehartsbound_icon.png");

            Page(PageHivecall, MeadowsSpells.Hivecall.Id, "Meadows.PageHivecall.Recipe",
                new[] { ItemKit.R(Dawnquartz, 3, 0), ItemKit.R("HardAntler", 1, 0), ItemKit.R("Honey", 5, 0) },
                "itm_pagehivecall_icon.png");
        }

        /// <summary>
        /// Creates a spell page at the workbench, level 2 by default, and binds its recipe config
        /// to the item that AddPage returns.
        /// </summary>
        private static void Page(string prefab, string spell, string section,
            RequirementConfig[] recipe, string icon)
        {
            Cfg.RecipeCfg rc = Cfg.Recipe(section, CraftingStations.Workbench, 2, recipe, false);
            Cfg.BindRecipe(GrimoireBook.AddPage(prefab, spell, rc.Station, rc.Level.Value,
                rc.Requirements, icon), rc);
        }
    }
}
