/*
 * Registers the Mountain content with the game: a crystal dropped by the stone golem, a one-handed
 * wand and a two-spell staff cloned from the fireball staff, a three-piece armor set with one set
 * bonus, a chowder food, and a fourth grimoire tier with two spell pages. Register runs these
 * steps in a fixed order, so config and status effects exist before the items that read them. Each
 * item follows the same path: clone a vanilla prefab, bind its recipe, hand its config-driven
 * stats to Cfg.Live, swap in a custom model or fall back to a tinted placeholder, set its icon,
 * then add it. The status effects and the shard prefab are kept in static fields that later steps
 * and the rest of the mod read.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>
    /// The Mountain: the stone golems carry a sky crystal, and the shard pays for a wand that calls
    /// the pack, a staff that holds a crystal bastion and steps the gale, the Peakhowl set, a warming
    /// chowder, and the fourth grimoire with its two spell pages.
    /// </summary>
    internal static class Mountain
    {
        /// <summary>
        /// Item prefab names. Shard is also the ingredient name used in every recipe below, so
        /// changing it changes all of them.
        /// </summary>
        public const string Shard = "MagicSkyfrostShard";
        public const string Wand = "MagicWolfcallWand";
        public const string Staff = "MagicGolemheartStaff";
        public const string Chowder = "MagicSkyfrostChowder";
        public const string Hood = "MagicPeakhowlHood";
        public const string Tunic = "MagicPeakhowlTunic";
        public const string Leggings = "MagicPeakhowlLeggings";
        public const string PageCrystalBastion = "MagicPageCrystalBastion";
        public const string PageGaleStep = "MagicPageGaleStep";
        /// <summary>
        /// Every armor piece gets this as m_setName, with m_setSize equal to the number of pieces,
        /// so SetBonus applies only once that many pieces with this name are worn.
        /// </summary>
        public const string SetName = "MagicSetPeakhowl";

        /// <summary>
        /// Used for placeholder tints and lights when a custom model is missing. SkyGlow is also
        /// the Glow of both palettes below.
        /// </summary>
        internal static readonly Color ShardColor = new Color(0.62f, 0.80f, 0.95f);
        internal static readonly Color SkyGlow = new Color(0.55f, 0.82f, 1.00f);
        internal static readonly Color StormGrey = new Color(0.44f, 0.47f, 0.52f);
        internal static readonly Color SilverColor = new Color(0.72f, 0.75f, 0.80f);

        /// <summary>
        /// Recolours a vanilla mage piece on the placeholder route of RegisterArmor, taken when
        /// vanilla armor looks are off and no custom mesh exists.
        /// </summary>
        internal static readonly MageRecolor.Palette MagePalette = new MageRecolor.Palette
        {
            Name = "peakhowl",
            ClothDark = new Color(0.30f, 0.33f, 0.38f),
            ClothLight = new Color(0.84f, 0.87f, 0.92f),
            TrimDark = new Color(0.52f, 0.66f, 0.84f),
            TrimLight = new Color(0.86f, 0.94f, 1.00f),
            Metal = new Color(0.10f, 0.11f, 0.14f),
            Glow = SkyGlow
        };

        /// <summary>
        /// Passed to ArmorVisuals.Apply when ArmorVisuals.UseVanilla picks the vanilla look route.
        /// </summary>
        internal static readonly VanillaRecolor.Palette VanillaPalette = new VanillaRecolor.Palette
        {
            Name = "peakhowl_v",
            ClothDark = new Color(0.42f, 0.45f, 0.50f),
            ClothLight = new Color(0.88f, 0.90f, 0.94f),
            SecDark = new Color(0.16f, 0.22f, 0.32f),
            SecLight = new Color(0.45f, 0.60f, 0.76f),
            TrimDark = new Color(0.55f, 0.58f, 0.62f),
            TrimLight = new Color(0.92f, 0.94f, 0.97f),
            Metal = new Color(0.12f, 0.14f, 0.18f),
            Accent = new Color(0.45f, 0.75f, 1.00f),
            Glow = SkyGlow
        };

        /// <summary>
        /// Body transforms hidden under the real tunic and leggings meshes. They are only
        /// registered when the custom mesh was applied.
        /// </summary>
        private static readonly string[] HideChest = { "LeftForeArm", "RightForeArm" };
        private static readonly string[] HideLegs = { "Hips" };

        /// <summary>
        /// Created in RegisterEffects. Until that step runs they are null, and both RegisterArmor
        /// (set bonus and its icon) and RegisterFood (Skywarmth) read them.
        /// </summary>
        internal static SE_Stats SetBonus;
        internal static SE_Stats Skywarmth;
        internal static SE_Stats PackHowl;

        /// <summary>The shard's prefab, kept for the rest of the mod to reach.</summary>
        internal static GameObject ShardPrefab;

        public static void Register()
        {
            // Config must be bound first: RegisterEffects reads MountainConfig.AuraVisible
            // directly, outside any Live block.
            MountainConfig.Bind();
            MountainTranslations.Register();
            MountainFx.Define();
            RegisterEffects();
            RegisterCrystal();
            // The spells are registered before the weapons, whose eitr costs and spell bindings
            // read MountainSpells.SpiritHowl, CrystalBastion and GaleStep.
            MountainSpells.Register();
            WolfKit.Prewarm();
            RegisterWand();
            RegisterStaff();
            // Armor comes after RegisterEffects because each piece takes SetBonus as its set
            // effect and may fill its icon.
            RegisterArmor();
            RegisterFood();
            RegisterGrimoire();
            Packbound.Hook();
            Skyfrost.Report();
        }

        private static void RegisterEffects()
        {
            // The frost Resistant list set here only lasts until the Live block below runs and
            // replaces m_mods with the configured modifier. AuraVisible is read once, inside this
            // callback, so its value at registration decides whether the burst effect is attached
            // at all.
            SetBonus = Items.ItemKit.MakeEffect<SE_Stats>("MagicPeakhowl", se =>
            {
                se.m_mods = new List<HitData.DamageModPair> { Items.ItemKit.Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant) };
                var aura = MountainConfig.AuraVisible.Value
                    ? Fx.SpellFx.LocalEffectPrefab("MagicFx_PackboundBurst", "vfx_packbound_burst", "sfx_packbound_burst", 2.5f, 0.6f, true) : null;
                se.m_startEffects = Fx.SpellFx.Effects(aura);
            });

            // Made with no setup of their own. All of their timing and multipliers come from the
            // Live block.
            Skywarmth = Items.ItemKit.MakeEffect<SE_Stats>("MagicSkywarmth");
            PackHowl = Items.ItemKit.MakeEffect<SE_Stats>("MagicPackHowl");

            Cfg.Live(() =>
            {
                // Config stores bonuses as fractions and the multiplier is 1 plus that value. For
                // example, 0.25 gives 1.25, which is 25% faster eitr regen.
                SetBonus.m_eitrRegenMultiplier = 1f + MountainConfig.SetEitrRegen.Value;
                // One config flag picks VeryResistant over Resistant. Frost is the only entry in
                // the list.
                SetBonus.m_mods = new List<HitData.DamageModPair>
                    { Items.ItemKit.Mod(HitData.DamageType.Frost,
                        MountainConfig.FrostVeryResistant.Value ? HitData.DamageModifier.VeryResistant : HitData.DamageModifier.Resistant) };
                // The food buff and the howl take their lifetimes from config through m_ttl. The
                // howl's speed value is stored as given, not as 1 plus the value.
                Skywarmth.m_ttl = MountainConfig.WarmthDuration.Value;
                Skywarmth.m_eitrRegenMultiplier = 1f + MountainConfig.WarmthEitrRegen.Value;
                Skywarmth.m_staminaRegenMultiplier = 1f + MountainConfig.WarmthStaminaRegen.Value;
                PackHowl.m_ttl = MountainConfig.HowlDuration.Value;
                PackHowl.m_speedModifier = MountainConfig.HowlSpeedBonus.Value;
            });
        }

        /// <summary>
        /// The stone golem carries the mountain's crystal. The odds and the range are tuning knobs;
        /// the item behind them is fixed.
        /// </summary>
        private static void RegisterCrystal()
        {
            var shard = Items.ItemKit.Clone(Shard, "Crystal", null, 0, null, cs =>
            {
                // Half a kilo, fifty to the stack, and no coin value at the vendors.
                cs.m_maxStackSize = 50;
                cs.m_weight = 0.5f;
                cs.m_value = 0;
                cs.m_teleportable = true;
            });
            // When the clone fails, the shard gets no model, no icon and no golem drop, and
            // ShardPrefab stays null. Recipes that name Shard are still built elsewhere.
            if (shard == null) return;

            // The shard's own mesh and icon; the sky-blue tint and glow are the placeholder fallback.
            ModelSwap.Matte.Add("itm_skyfrostshard");
            // The tint runs only when ApplyRigid reports that the custom model was not applied.
            // The icon below is set either way.
            if (!ModelSwap.ApplyRigid(shard.ItemPrefab, "itm_skyfrostshard", new ModelSwap.Rigid
                    { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 2f }))
                Placeholder.Tint(shard.ItemPrefab.transform, ShardColor, SkyGlow, 1.2f);
            ModelSwap.SetIcon(shard.ItemDrop, "itm_skyfrostshard");
            Items.ItemKit.Add(shard);
            // Set only after the item was added, so a non-null ShardPrefab means the shard was
            // registered.
            ShardPrefab = shard.ItemPrefab;

            var host = Fx.SpellFx.Vanilla("StoneGolem");
            var drop = host != null ? host.GetComponent<CharacterDrop>() : null;
            if (drop != null)
            {
                // One drop entry is added to the golem's table with default numbers. The Live
                // block then writes chance and amounts onto this same object, so retuning never
                // adds a second entry.
                var pair = new CharacterDrop.Drop { m_prefab = shard.ItemPrefab, m_levelMultiplier = true };
                drop.m_drops.Add(pair);
                Cfg.Live(() =>
                {
                    pair.m_chance = MountainConfig.GolemChance.Value;
                    pair.m_amountMin = MountainConfig.GolemMin.Value;
                    // Max is clamped up to min, so a config of min 3 and max 1 yields exactly 3
                    // shards instead of an inverted range.
                    pair.m_amountMax = Mathf.Max(MountainConfig.GolemMin.Value, MountainConfig.GolemMax.Value);
                });
            }
            else Log.Warn("Mountain: the stone golem's drop table was not found, no Skyfrost from golems");
        }

        // ------------------------------------------------------------------ The Wolfcall Wand

        private static void RegisterWand()
        {
            // Forge at level 2 is the default handed to Cfg.Recipe. The clone uses recipe.Station
            // and recipe.Level.Value from what it returns, not these literals.
            var recipe = Cfg.Recipe("Mountain.WolfcallWand.Recipe", CraftingStations.Forge, 2,
                new[] { Items.ItemKit.R("Silver", 4, 2), Items.ItemKit.R("WolfFang", 4, 2),
                        Items.ItemKit.R("WolfPelt", 2, 1), Items.ItemKit.R(Shard, 3, 2) }, true);

            // The fireball staff is turned into a one-handed Blood Magic weapon. Its projectile is
            // removed and its attack type set to None, so the attack launches nothing on its own;
            // the spell comes from the SpellBook binding below.
            var wand = Items.ItemKit.Clone(Wand, "StaffFireball", recipe.Station, recipe.Level.Value,
                recipe.Requirements, shared =>
                {
                    shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
                    shared.m_skillType = Skills.SkillType.BloodMagic;
                    shared.m_weight = 1f;
                    shared.m_maxQuality = 4;

                    // Only the per-level bonus is set here. Base damage is written by the Live
                    // block from the howl config.
                    shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 3f };
                    shared.m_attackForce = 0f;
                    shared.m_maxDurability = 300f;
                    shared.m_durabilityPerLevel = 50f;
                    shared.m_useDurabilityDrain = 1f;

                    var attack = shared.m_attack;
                    attack.m_attackType = Attack.AttackType.None;
                    attack.m_attackProjectile = null;
                    attack.m_speedFactor = 0.6f;
                    // Zero means the swing itself raises no skill.
                    attack.m_raiseSkillAmount = 0f;

                    // The right-click is kept, with its animation blanked.
                    shared.m_secondaryAttack = shared.m_secondaryAttack ?? new Attack();
                    // The ?? guarantees a secondary attack object exists before its animation is
                    // blanked.
                    shared.m_secondaryAttack.m_attackAnimation = "";
                });
            // A failed clone skips everything after it: recipe binding, model, spell binding and
            // adding the item.
            if (wand == null) return;

            Cfg.BindRecipe(wand, recipe);
            var wandShared = wand.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                // The damage object is rebuilt from config each time the block runs. The eitr cost
                // is copied from SpiritHowl.Eitr so the item's cost matches the spell it casts.
                wandShared.m_damages = new HitData.DamageTypes
                    { m_slash = MountainConfig.HowlSlash.Value, m_pierce = MountainConfig.HowlPierce.Value };
                wandShared.m_attack.m_attackEitr = MountainSpells.SpiritHowl.Eitr;
            });

            Meadows.Meadows.StripStaffFx(wand.ItemPrefab);
            ModelSwap.Matte.Add("wpn_wolfcallwand");
            // On success the light sits at the tip read by TipLight. Otherwise the inherited staff
            // mesh under attach becomes the placeholder.
            if (ModelSwap.ApplyRigid(wand.ItemPrefab, "wpn_wolfcallwand", new ModelSwap.Rigid { Emission = 2f }))
                TipLight(wand.ItemPrefab, "wpn_wolfcallwand", SkyGlow, 1.4f, 0.6f);
            else
            {
                var placeholder = wand.ItemPrefab.transform.Find("attach");
                if (placeholder != null)
                {
                    // Each direct child of attach is shrunk to 45% of its size before tinting, and
                    // the light goes on the top of the shrunken mesh.
                    foreach (Transform seg in placeholder) seg.localScale *= 0.45f;
                    Placeholder.Tint(placeholder, SilverColor, SkyGlow, 0.6f);
                    Placeholder.AddLight(placeholder, SkyGlow, 1.4f, 0.6f, Placeholder.TopOf(placeholder));
                }
            }
            ModelSwap.SetIcon(wand.ItemDrop, "wpn_wolfcallwand");
            Meadows.Meadows.WeaponFx(wand, "wpn_wolfcallwand", "vfx_wolfcall_tip_idle", "vfx_wolfcall_equip", "sfx_wolfcall_equip");
            // The wand is marked as a wand and bound to one spell. The staff below binds two, one
            // per attack.
            Spells.SpellBook.MarkWand(wandShared.m_name);
            Spells.SpellBook.Bind(wandShared.m_name, MountainSpells.SpiritHowl.Id);
            // The wand's own cast animation in place of the Fireball staff's
            Fx.WeaponAnimations.Register(Wand,
                new Fx.WeaponAnimations.Swap { VanillaClip = "Fireball Staff Attacks (1)", OurClip = "anim_wand_brambledart", TriggerTime = 0.42f });
            // Added last, after model, icon, effects and spell binding are in place.
            Items.ItemKit.Add(wand);
        }

        /// <summary>
        /// Puts a light at the weapon tip under attach. It does nothing when attach is missing or
        /// when the Meadows WeaponGlow option is off. The position comes from an embedded
        /// "&lt;stem&gt;_tip.txt" (for example "wpn_wolfcallwand_tip.txt") and falls back to the
        /// top of attach when ReadVector returns null.
        /// </summary>
        private static void TipLight(GameObject prefab, string stem, Color color, float range, float intensity)
        {
            var tip = prefab.transform.Find("attach");
            if (tip == null || !Meadows.MeadowsConfig.WeaponGlow.Value) return;
            var local = EmbeddedAssets.ReadVector(stem + "_tip.txt")
                        ?? Placeholder.TopOf(tip);
            Placeholder.AddLight(tip, color, range, intensity, local);
        }

        // ------------------------------------------------------------- The Golemheart Staff

        private static void RegisterStaff()
        {
            // The secondary swing borrows the shield staff's animation, falling back to the
            // fireball staff's.
            string shieldAnim = "staff_fireball";
            // The right-click animation defaults to "staff_fireball". It is replaced by
            // StaffShield's primary attack animation only when that prefab, its ItemDrop and a
            // non-empty animation name are all found.
            var shieldHost = Fx.SpellFx.Vanilla("StaffShield");
            var shield = shieldHost != null ? shieldHost.GetComponent<ItemDrop>() : null;
            if (shield != null && !string.IsNullOrEmpty(shield.m_itemData.m_shared.m_attack.m_attackAnimation))
                shieldAnim = shield.m_itemData.m_shared.m_attack.m_attackAnimation;

            var recipe = Cfg.Recipe("Mountain.GolemheartStaff.Recipe", CraftingStations.Forge, 2,
                new[] { Items.ItemKit.R("Silver", 8, 4), Items.ItemKit.R("Obsidian", 6, 3),
                        Items.ItemKit.R("Crystal", 4, 2), Items.ItemKit.R(Shard, 8, 4) }, true);

            var staff = Items.ItemKit.Clone(Staff, "StaffFireball", recipe.Station, recipe.Level.Value,
                recipe.Requirements, shared =>
                {
                    // Unlike the wand, the staff keeps the cloned item type and animation state
                    // and uses Elemental Magic.
                    shared.m_skillType = Skills.SkillType.ElementalMagic;
                    shared.m_weight = 3f;
                    shared.m_maxQuality = 4;

                    shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 4f };
                    shared.m_maxDurability = 300f;
                    shared.m_durabilityPerLevel = 50f;

                    var attack = shared.m_attack;
                    attack.m_attackType = Attack.AttackType.None;
                    attack.m_attackProjectile = null;
                    // Set here for the clone and again in the Live block, so both paths carry the
                    // bastion's cost.
                    attack.m_attackEitr = MountainSpells.CrystalBastion.Eitr;
                    attack.m_speedFactor = 0.4f;
                    attack.m_raiseSkillAmount = 0f;

                    // Gale Step on the right-click, with the shield staff's swing
                    var secondary = attack.Clone();
                    secondary.m_attackAnimation = shieldAnim;
                    secondary.m_attackEitr = MountainSpells.GaleStep.Eitr;
                    shared.m_secondaryAttack = secondary;
                });
            if (staff == null) return;

            Cfg.BindRecipe(staff, recipe);
            var staffShared = staff.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                staffShared.m_damages = new HitData.DamageTypes { m_blunt = MountainConfig.StaffBlunt.Value };
                staffShared.m_attack.m_attackEitr = MountainSpells.CrystalBastion.Eitr;
                // Guarded because the Live block only touches the secondary when it exists.
                if (staffShared.m_secondaryAttack != null) staffShared.m_secondaryAttack.m_attackEitr = MountainSpells.GaleStep.Eitr;
            });

            Meadows.Meadows.StripStaffFx(staff.ItemPrefab);
            ModelSwap.Matte.Add("wpn_golemheartstaff");
            if (ModelSwap.ApplyRigid(staff.ItemPrefab, "wpn_golemheartstaff", new ModelSwap.Rigid { Emission = 2.2f }))
                TipLight(staff.ItemPrefab, "wpn_golemheartstaff", SkyGlow, 2.2f, 0.9f);
            else
            {
                var placeholder = staff.ItemPrefab.transform.Find("attach");
                if (placeholder != null)
                {
                    Placeholder.Tint(placeholder, StormGrey, SkyGlow, 0.6f);
                    Placeholder.AddLight(placeholder, SkyGlow, 2.2f, 0.9f, Placeholder.TopOf(placeholder));
                }
            }
            ModelSwap.SetIcon(staff.ItemDrop, "wpn_golemheartstaff");
            Meadows.Meadows.WeaponFx(staff, "wpn_golemheartstaff", "vfx_golemheart_tip_idle", "vfx_golemheart_equip", "sfx_golemheart_equip");

            // The swing casts the bastion, the right-click the gale step
            Spells.SpellBook.Bind(staffShared.m_name, MountainSpells.CrystalBastion.Id, MountainSpells.GaleStep.Id);
            // Spell binding happens before the add, matching the wand's order.
            Items.ItemKit.Add(staff);
        }

        // ------------------------------------------------------------ The Peakhowl set

        // One armor piece: the item, the base prefab it borrows, the placeholder fallback when vanilla
        // armor is off, model stem, painted look, recipe section, vanilla look, and its stats.
        private class Piece
        {
            /// <summary>
            /// Prefab is the new item's name; Base and PlaceholderBase are vanilla prefabs to clone
            /// from; Stem names the custom model and icon assets.
            /// </summary>
            public string Prefab;
            public string Base;
            public string PlaceholderBase;
            public string Stem;
            /// <summary>
            /// A vanilla armor prefab whose material PaintOf darkens for the fallback. The hood has
            /// none, so PaintOf returns null for it.
            /// </summary>
            public string Paint;
            public string Section;
            /// <summary>
            /// A '|' separated string handed as-is to ArmorVisuals.Apply on the vanilla-look route.
            /// </summary>
            public string Look;
            /// <summary>
            /// Picks a rigid mesh over a skinned one, and halves armor gained per level.
            /// </summary>
            public bool Helmet;
            /// <summary>
            /// Read inside the Live block, so the piece's armor follows this config entry.
            /// </summary>
            public ConfigEntry<float> Armor;
            public float Weight;
            public RequirementConfig[] Recipe;
        }

        private static void RegisterArmor()
        {
            // Chooses among three visual routes per piece: the vanilla look, a recoloured mage
            // placeholder, or the custom mesh with a darkened fallback. needsCloth becomes true
            // only when some piece takes the custom-mesh route.
            bool vanillaArmor = ArmorVisuals.UseVanilla("Peakhowl", true, "Fenring hood, mage robe, Fenring boots");
            bool needsCloth = false;

            var pieces = new[]
            {
                new Piece
                {
                    Prefab = Hood, Base = "HelmetLeather", PlaceholderBase = "HelmetMage",
                    Look = "HelmetFenring|HelmetMage", Stem = "arm_peakhowlhood",
                    Section = "Mountain.PeakhowlHood.Recipe", Helmet = true,
                    Armor = MountainConfig.HoodArmor, Weight = 2f,
                    Recipe = new[] {
                        Items.ItemKit.R("WolfPelt", 4, 2), Items.ItemKit.R("TrophyWolf", 1, 0),
                        Items.ItemKit.R("Silver", 2, 1), Items.ItemKit.R(Shard, 2, 1) }
                },
                new Piece
                {
                    Prefab = Tunic, Base = "ArmorTrollLeatherChest", PlaceholderBase = "ArmorMageChest",
                    Look = "ArmorMageChest", Stem = "arm_peakhowltunic", Paint = "ArmorWolfChest",
                    Section = "Mountain.PeakhowlTunic.Recipe",
                    Armor = MountainConfig.TunicArmor, Weight = 6f,
                    Recipe = new[] {
                        Items.ItemKit.R("WolfPelt", 6, 3), Items.ItemKit.R("Silver", 4, 2),
                        Items.ItemKit.R("WolfFang", 4, 2), Items.ItemKit.R(Shard, 3, 1) }
                },
                new Piece
                {
                    Prefab = Leggings, Base = "ArmorIronLegs", PlaceholderBase = "ArmorMageLegs",
                    Look = "ArmorFenringLegs|ArmorMageLegs", Stem = "arm_peakhowlleggings", Paint = "ArmorWolfLegs",
                    Section = "Mountain.PeakhowlLeggings.Recipe",
                    Armor = MountainConfig.LeggingsArmor, Weight = 6f,
                    Recipe = new[] {
                        Items.ItemKit.R("WolfPelt", 5, 2), Items.ItemKit.R("Silver", 3, 2),
                        Items.ItemKit.R("WolfClaw", 2, 1), Items.ItemKit.R(Shard, 2, 1) }
                },
            };

            // The first piece's icon stands for the set bonus and the howl.
            Sprite setIcon = null;

            // The closures below capture the loop variable a. In C# each foreach iteration has its
            // own variable, so each Live block reads its own piece.
            foreach (var a in pieces)
            {
                // Helmets check for a rigid model and body pieces for a skinned one.
                bool meshed = a.Helmet ? ModelSwap.HasRigid(a.Stem) : ModelSwap.HasSkinned(a.Stem);
                // The mage base is used only when vanilla looks are off, no custom mesh exists and
                // that vanilla prefab is present. For example, a tunic with no mesh and vanilla
                // looks off clones ArmorMageChest instead of ArmorTrollLeatherChest.
                bool placeholderKit = !vanillaArmor && !meshed && a.PlaceholderBase != null
                                      && Fx.SpellFx.Vanilla(a.PlaceholderBase) != null;
                string baseName = placeholderKit ? a.PlaceholderBase : a.Base;
                var cfg = Cfg.Recipe(a.Section, CraftingStations.Forge, 2, a.Recipe, true);
                var item = Items.ItemKit.Clone(a.Prefab, baseName, cfg.Station, cfg.Level.Value,
                    cfg.Requirements, shared =>
                    {
                        shared.m_weight = a.Weight;
                        shared.m_maxQuality = 4;

                        // Inherited stats are cleared here: no movement penalty, no damage
                        // modifiers and no equip effect. The Live block then writes the configured
                        // movement value.
                        shared.m_movementModifier = 0f;
                        shared.m_damageModifiers = Items.ItemKit.NoMods();
                        shared.m_equipStatusEffect = null;
                        shared.m_setName = SetName;
                        // Equals the array length, three, so adding or removing a piece changes
                        // how many must be worn for SetBonus.
                        shared.m_setSize = pieces.Length;
                        shared.m_setStatusEffect = SetBonus;
                    });
                // A failed piece is skipped, and the remaining pieces are still registered.
                if (item == null) continue;

                Cfg.BindRecipe(item, cfg);
                var itemShared = item.ItemDrop.m_itemData.m_shared;
                Cfg.Live(() =>
                {
                    itemShared.m_armor = a.Armor.Value;
                    // Helmets gain half as much per level
                    itemShared.m_armorPerLevel = MountainConfig.ArmorPerLevel.Value * (a.Helmet ? 0.5f : 1f);
                    // Summed per piece, on top of the set bonus
                    itemShared.m_eitrRegenModifier = MountainConfig.PieceEitrRegen.Value;
                    itemShared.m_movementModifier = MountainConfig.MovementModifier.Value;
                });

                ModelSwap.Matte.Add(a.Stem);
                // Exactly one route runs per piece. Only the last one can fall back to
                // ArmorPlaceholder.
                if (vanillaArmor)
                    ArmorVisuals.Apply(item, a.Look, VanillaPalette, a.Helmet, "keeping its base piece's look");
                else if (placeholderKit)
                {
                    // The placeholder road: a vanilla mage piece recoloured in the set's palette.
                    MageRecolor.Apply(item, MagePalette);
                    // The recoloured icon is generated only when no custom icon for the stem could
                    // be set.
                    if (!ModelSwap.SetIcon(item.ItemDrop, a.Stem)) MageRecolor.Icon(item, MagePalette);
                }
                else
                {
                    // Set before knowing whether the mesh applies, so the robe cloth is registered
                    // even if every custom mesh then fails.
                    needsCloth = true;
                    // ready starts as whether a mesh exists and becomes the result of applying it.
                    bool ready = meshed;
                    if (ready)
                    {
                        // Body pieces pass the tunic's robe mesh stem, or null for the leggings,
                        // through MantleMeshStem.
                        if (!a.Helmet) ready = ModelSwap.ApplySkinned(item.ItemPrefab, a.Stem, 1.5f, MantleMeshStem(a));
                        else ready = ModelSwap.ApplyRigid(item.ItemPrefab, a.Stem,
                            new ModelSwap.Rigid { Emission = 1.5f });
                    }
                    // A failed or missing mesh falls back to the darkened vanilla paint. A
                    // successful body mesh takes its armor material from CleanArmor.BodyPaint,
                    // with true passed for the leggings.
                    if (!ready) ArmorPlaceholder(item, PaintOf(a.Paint));
                    else if (!a.Helmet) itemShared.m_armorMaterial = CleanArmor.BodyPaint(a.Stem, a.Prefab == Leggings);
                    // Under the real mesh the body beneath is hidden: the forearms under the tunic,
                    // the hips under the leggings. Placeholder mesh hides none of this.
                    if (ready && !a.Helmet)
                    {
                        // Leggings hide the hips and the tunic hides the forearms. Helmets and
                        // placeholder meshes hide nothing.
                        if (a.Prefab == Leggings) Fx.BodyHide.RegisterLegs(a.Prefab, HideLegs, 0.5f);
                        else Fx.BodyHide.RegisterChest(a.Prefab, HideChest, 0.5f);
                    }
                    // The icon is set whether or not the mesh applied.
                    ModelSwap.SetIcon(item.ItemDrop, a.Stem);
                }
                // Takes the first icon of the first piece that has one, in array order, which is
                // the hood unless its clone failed.
                if (setIcon == null && itemShared.m_icons.Length > 0) setIcon = itemShared.m_icons[0];
                Items.ItemKit.Add(item);
            }

            // Only fills icons that nothing else has set. If every piece failed, setIcon is still
            // null here.
            if (SetBonus.m_icon == null) SetBonus.m_icon = setIcon;
            if (PackHowl.m_icon == null) PackHowl.m_icon = setIcon;

            // The tunic's robe skirt and bell sleeves, registered once after the loop.
            if (needsCloth)
            {
                // Registered once for the tunic's skinned prefab name, with ClothOn passed along.
                Fx.ArmorCloth.Register(Tunic + "_skin",
                    CleanArmor.RobeSkirt("arm_peakhowltunic_cloth.gz", 1.7f, 0.165f, 0.12f, true, 0.075f, 0.012f,
                        CleanArmor.MageTune(0.025f)), ClothOn);
            }
        }

        /// <summary>
        /// Only the tunic has a robe mesh stem. Every other piece gets null.
        /// </summary>
        private static string MantleMeshStem(Piece piece)
        {
            return piece.Prefab != Tunic ? null : CleanArmor.RobeMesh(piece.Stem, ClothOn);
        }

        /// <summary>
        /// A property, so CleanArmor.RobeCloth is called again on every read.
        /// </summary>
        private static bool ClothOn => CleanArmor.RobeCloth("Mountain.PeakhowlRegalia", "Peakhowl", "robe skirt and bell sleeves");

        /// <summary>
        /// Returns a copy of a vanilla armor material with its chest and legs textures replaced by
        /// dark cloth. It returns null when no name is given, the prefab or its ItemDrop is
        /// missing, or it has no armor material. The vanilla material is not touched because new
        /// Material copies it.
        /// </summary>
        private static Material PaintOf(string vanilla)
        {
            if (vanilla == null) return null;
            var host = Fx.SpellFx.Vanilla(vanilla);
            var source = host != null ? host.GetComponent<ItemDrop>() : null;
            var material = source != null ? source.m_itemData.m_shared.m_armorMaterial : null;
            if (material == null) return null;
            var paint = new Material(material) { name = material.name + "_peakhowl_dark" };
            // Only the chest and legs textures are darkened; bump, normal, metal and emission maps
            // are left alone.
            foreach (var property in paint.GetTexturePropertyNames())
            {
                // Names are matched lowercase by substring. For example, a property named
                // "_ChestTex" matches "chest" and none of the skipped words, so it is darkened.
                string lower = property.ToLowerInvariant();
                if (lower.Contains("bump") || lower.Contains("normal") || lower.Contains("metal") || lower.Contains("emis")) continue;
                if (!lower.Contains("chest") && !lower.Contains("legs")) continue;
                var dark = DarkOver(paint.GetTexture(property));
                // A texture that cannot be darkened keeps its vanilla image.
                if (dark != null) paint.SetTexture(property, dark);
            }
            // _Color is reset to white so the dark texture is not tinted a second time.
            if (paint.HasProperty("_Color")) paint.SetColor("_Color", Color.white);
            ModelSwap.MakeMatte(paint);
            return paint;
        }

        private static Texture2D darkCloth;

        /// <summary>
        /// A flat blue-black cloth with a little noise, made once and reused.
        /// </summary>
        private static Texture2D DarkCloth()
        {
            // Built on first use and cached in darkCloth, so every darkened texture tiles the same
            // 64 by 64 image.
            if (darkCloth != null) return darkCloth;
            var made = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "peakhowl_dark_cloth", wrapMode = TextureWrapMode.Repeat };
            var pixels = new Color32[64 * 64];
            // The fixed seed makes the noise identical on every run.
            var rng = new System.Random(11);
            for (int i = 0; i < pixels.Length; i++)
            {
                // s ranges from 0.85 to 1.15. At s = 1 a pixel is (32, 36, 44), and the largest
                // channel, 44 × 1.15 ≈ 50, stays well inside a byte.
                float s = 0.85f + 0.3f * (float)rng.NextDouble();
                pixels[i] = new Color32(
                    (byte)(32 * s), (byte)(36 * s), (byte)(44 * s), 255);
            }
            made.SetPixels32(pixels);
            made.Apply(updateMipmaps: true);
            darkCloth = made;
            return made;
        }

        /// <summary>
        /// Reads the texture back and paints the dark cloth over it, tiled. Only the texture's own
        /// alpha is kept, so whatever the item punched a hole for stays open.
        /// </summary>
        private static Texture2D DarkOver(Texture src)
        {
            if (src == null) return null;
            try
            {
                int w = src.width, h = src.height;
                // The source is blitted into a temporary render texture and read back, because
                // GetPixels only works on readable textures. ReadPixels reads from the active
                // render texture, so that is swapped in here and restored afterwards.
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var prev = RenderTexture.active;
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_peakhowl_dark", wrapMode = src.wrapMode };
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                // The previous active render texture is restored and the temporary one released
                // before the pixel work.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                var pixels = copy.GetPixels32();
                var cloth = DarkCloth().GetPixels32();
                const int n = 64;
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Row is i / w and column is i % w, each masked with n - 1 to wrap into the 64
                    // by 64 tile; the mask only works because 64 is a power of two. For example,
                    // with w = 256 and i = 300 this gives row 1, column 44, so cloth[108].
                    var c = cloth[((i / w) & (n - 1)) * n + (i % w & (n - 1))];
                    // The cloth's colour is used with the source's own alpha.
                    pixels[i] = new Color32(c.r, c.g, c.b, pixels[i].a);
                }
                copy.SetPixels32(pixels);
                copy.Apply(updateMipmaps: true);
                return copy;
            }
            catch (System.Exception error)
            {
                // Any failure returns null, and PaintOf then leaves that texture property as it
                // was.
                Log.Warn("Peakhowl body paint: could not darken " + src.name + ", keeping vanilla. " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// The fallback look for a piece whose custom mesh was not applied: the prefab is tinted
        /// storm grey. Its armor material, either the darkened paint or the inherited material, is
        /// copied, set to storm grey and made matte. With neither material present, only the tint
        /// applies.
        /// </summary>
        private static void ArmorPlaceholder(CustomItem item, Material paint)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            Placeholder.Tint(item.ItemPrefab.transform, StormGrey, SkyGlow, 0.15f);
            var material = paint ?? shared.m_armorMaterial;
            if (material != null)
            {
                var dark = new Material(material) { name = material.name + "_peakhowl" };
                if (dark.HasProperty("_Color")) dark.SetColor("_Color", StormGrey);
                ModelSwap.MakeMatte(dark);
                shared.m_armorMaterial = dark;
            }
        }

        // ------------------------------------------------------- The Skyfrost Chowder

        private static void RegisterFood()
        {
            // Cooked at a level 2 cauldron. The false flag differs from the forge items and is
            // passed through to Cfg.Recipe.
            var recipe = Cfg.Recipe("Mountain.SkyfrostChowder.Recipe", CraftingStations.Cauldron, 2,
                new[] { Items.ItemKit.R("Onion", 3, 0), Items.ItemKit.R("WolfMeat", 1, 0),
                        Items.ItemKit.R("FreezeGland", 1, 0), Items.ItemKit.R(Shard, 1, 0) }, false);

            var chowder = Items.ItemKit.Clone(Chowder, "OnionSoup", recipe.Station, recipe.Level.Value,
                recipe.Requirements, shared =>
                {
                    // Eating the chowder applies Skywarmth, whose duration and regen come from its
                    // own Live block in RegisterEffects.
                    shared.m_consumeStatusEffect = Skywarmth;
                    shared.m_maxStackSize = 10;
                    shared.m_weight = 1f;
                });
            if (chowder == null) return;

            Cfg.BindRecipe(chowder, recipe);
            var foodShared = chowder.ItemDrop.m_itemData.m_shared;
            Cfg.Live(() =>
            {
                foodShared.m_food = MountainConfig.ChowderHealth.Value;
                foodShared.m_foodStamina = MountainConfig.ChowderStamina.Value;
                // The eitr value goes through Spells.Balance.FoodEitr rather than being used raw.
                foodShared.m_foodEitr = Spells.Balance.FoodEitr(MountainConfig.ChowderEitr.Value);
                foodShared.m_foodBurnTime = MountainConfig.ChowderDuration.Value;
                foodShared.m_foodRegen = MountainConfig.ChowderRegen.Value;
                // The craft amount is written only once the recipe object exists.
                if (chowder.Recipe != null && chowder.Recipe.Recipe != null)
                    chowder.Recipe.Recipe.m_amount = MountainConfig.ChowderCraftAmount.Value;
            });

            ModelSwap.Matte.Add("itm_skyfrostchowder");
            if (!ModelSwap.ApplyRigid(chowder.ItemPrefab, "itm_skyfrostchowder",
                    new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true, Emission = 1.5f }))
                Placeholder.Tint(chowder.ItemPrefab.transform, new Color(0.78f, 0.80f, 0.76f), SkyGlow, 0.3f);
            ModelSwap.SetIcon(chowder.ItemDrop, "itm_skyfrostchowder");
            Items.ItemKit.Add(chowder);
        }

        // ------------------------------------------------------------------ The fourth grimoire

        private static void RegisterGrimoire()
        {
            // The fourth tier takes the mountain boss's trophy, the shard, wolf pelts and silver.
            var cfg = Cfg.Recipe("Grimoire.Tier4.Recipe", CraftingStations.Workbench, 4, new[] {
                Items.ItemKit.R("TrophyDragonQueen", 1, 0), Items.ItemKit.R(Shard, 10, 0),
                Items.ItemKit.R("WolfPelt", 4, 0), Items.ItemKit.R("Silver", 4, 0) }, false);
            ModelSwap.Matte.Add("itm_grimoire4");
            // The tier object is kept and changed by the Live block, which calls ApplyTier after
            // updating Slots, EitrRegen and NoCastSlow. OnRegistered binds the recipe once the
            // book item exists.
            var tier = new Grimoire.GrimoireBook.Tier
            {
                Prefab = Grimoire.GrimoireBook.Tier4,
                Stem = "itm_grimoire4",
                Level = 4,
                PassiveText = "$magic_grimoire4_passive",
                Station = cfg.Station,
                StationLevel = cfg.Level.Value,
                Recipe = cfg.Requirements,
                OnRegistered = book => Cfg.BindRecipe(book, cfg)
            };
            // AddTier receives the tier before the Live block writes its slot and regen values.
            Grimoire.GrimoireBook.AddTier(tier);
            Cfg.Live(() =>
            {
                tier.Slots = MountainConfig.Tier4Slots.Value;
                tier.EitrRegen = MountainConfig.Tier4EitrRegen.Value;
                tier.NoCastSlow = MountainConfig.Tier4NoCastSlow.Value;
                Grimoire.GrimoireBook.ApplyTier(tier);
            });

            // Each page unlocks one of the staff's two spells and has its own recipe section and
            // icon file.
            Page(PageCrystalBastion, MountainSpells.CrystalBastion.Id, "Mountain.PageCrystalBastion.Recipe",
                new[] { Items.ItemKit.R(Shard, 3, 0), Items.ItemKit.R("Crystal", 2, 0), Items.ItemKit.R("Obsidian", 2, 0) }, "itm_pagecrystalbastion_icon.png");
            Page(PageGaleStep, MountainSpells.GaleStep.Id, "Mountain.PageGaleStep.Recipe",
                new[] { Items.ItemKit.R(Shard, 3, 0), Items.ItemKit.R("FreezeGland", 2, 0), Items.ItemKit.R("WolfPelt", 1, 0) }, "itm_pagegalestep_icon.png");
        }

        /// <summary>
        /// Builds a page's recipe at a level 4 workbench, adds the page through
        /// GrimoireBook.AddPage, and binds the returned item to that recipe's config.
        /// </summary>
        private static void Page(string prefab, string spell, string section, RequirementConfig[] recipe, string icon)
        {
            var cfg = Cfg.Recipe(section, CraftingStations.Workbench, 4, recipe, false);
            Cfg.BindRecipe(Grimoire.GrimoireBook.AddPage(
                prefab, spell, cfg.Station, cfg.Level.Value, cfg.Requirements, icon), cfg);
        }
    }
}
