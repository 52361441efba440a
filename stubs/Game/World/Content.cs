// Stand-in for the game's content (the vanilla prefabs the mod clones or looks up) and its boot (StandInGame): plain templates with plausible values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;
using AS = ItemDrop.ItemData.AnimationState;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;
    public bool m_triggerOnAwake = true;
    private void Awake() { if (m_triggerOnAwake) Destroy(gameObject, m_timeout); }
}

public static class Content
{
    public static GameObject Holder;
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<GameObject> Net = new List<GameObject>();
    public static readonly List<GameObject> NonNet = new List<GameObject>();
    public static readonly List<StatusEffect> Effects = new List<StatusEffect>();
    public static readonly Dictionary<string, string> Words = new Dictionary<string, string>();
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    static readonly string[] Materials =
    {
        "Wood", "Flint", "Feathers", "DeerHide", "LeatherScraps", "HardAntler", "Crystal", "Amber", "Bronze", "FineWood", "Resin",
        "GreydwarfEye", "TrollHide", "BoneFragments", "ElderBark", "Bloodbag", "WitheredBone", "Ooze", "Root", "Guck", "Silver",
        "WolfFang", "WolfPelt", "WolfClaw", "Obsidian", "BlackMetal", "Needle", "LinenThread", "Tar", "GoblinTotem", "LoxPelt",
        "Carapace", "YggdrasilWood", "ScaleHide", "BlackCore", "Eitr", "Entrails", "AncientSeed", "Wisp", "QueenDrop", "Sap",
        "RoyalJelly", "FreezeGland", "BarleyFlour", "Dandelion", "Turnip", "ChickenEgg", "WolfMeat", "Stone", "Coins", "Copper",
        "Tin", "Iron", "IronScrap", "SilverOre", "Chitin", "Thistle", "Barley", "Flax", "Coal", "SurtlingCore", "Bilebag",
    };
    static readonly string[] Trophies =
    {
        "TrophyWolf", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophyGoblinShaman", "TrophySeekerQueen",
        "TrophyTheElder", "TrophyEikthyr", "TrophyTroll", "TrophyDeer", "TrophyBoar", "TrophyGreydwarf", "TrophySkeleton",
    };
    // name, health, stamina, eitr, burn seconds, regen
    static readonly (string, float, float, float, float, float)[] Foods =
    {
        ("Honey", 8, 35, 0, 900, 1), ("Raspberry", 7, 20, 0, 600, 1), ("Blueberries", 8, 25, 0, 600, 1), ("Carrot", 10, 32, 0, 900, 1),
        ("Onion", 13, 40, 0, 900, 1), ("Cloudberry", 13, 40, 0, 900, 1), ("MushroomMagecap", 25, 25, 25, 900, 1),
        ("QueensJam", 14, 44, 0, 1200, 2), ("CarrotSoup", 15, 45, 0, 1500, 2), ("TurnipStew", 18, 55, 0, 1600, 2),
        ("OnionSoup", 20, 60, 0, 1200, 1), ("LoxPie", 80, 24, 0, 1800, 4), ("SeekerAspic", 28, 0, 85, 1800, 2),
        ("CookedMeat", 30, 10, 0, 1200, 2), ("Mushroom", 15, 15, 0, 900, 1), ("MeadEitrMinor", 0, 0, 0, 0, 0),
    };
    // name, type, armor, movement modifier
    static readonly (string, IT, float, float)[] Armors =
    {
        ("HelmetLeather", IT.Helmet, 2, 0), ("HelmetMage", IT.Helmet, 2, 0), ("HelmetMage_Ashlands", IT.Helmet, 4, 0),
        ("HelmetTrollLeather", IT.Helmet, 6, 0), ("HelmetFenring", IT.Helmet, 4, 0), ("HelmetBronze", IT.Helmet, 8, 0),
        ("ArmorLeatherChest", IT.Chest, 2, 0), ("ArmorTrollLeatherChest", IT.Chest, 6, 0), ("ArmorIronChest", IT.Chest, 20, -0.05f),
        ("ArmorWolfChest", IT.Chest, 20, 0), ("ArmorRootChest", IT.Chest, 10, 0), ("ArmorMageChest", IT.Chest, 8, 0),
        ("ArmorMageChest_Ashlands", IT.Chest, 10, 0), ("ArmorFenringChest", IT.Chest, 8, 0),
        ("ArmorLeatherLegs", IT.Legs, 2, 0), ("ArmorTrollLeatherLegs", IT.Legs, 6, 0), ("ArmorIronLegs", IT.Legs, 20, -0.05f),
        ("ArmorBronzeLegs", IT.Legs, 8, -0.05f), ("ArmorPaddedGreaves", IT.Legs, 26, -0.05f), ("ArmorWolfLegs", IT.Legs, 20, 0),
        ("ArmorRootLegs", IT.Legs, 10, 0), ("ArmorMageLegs", IT.Legs, 8, 0), ("ArmorMageLegs_Ashlands", IT.Legs, 10, 0),
        ("ArmorFenringLegs", IT.Legs, 8, 0),
        ("CapeLinen", IT.Shoulder, 1, 0), ("CapeDeerHide", IT.Shoulder, 1, 0), ("CapeTrollHide", IT.Shoulder, 1, 0),
        ("CapeWolf", IT.Shoulder, 1, 0), ("CapeLox", IT.Shoulder, 1, 0), ("CapeFeather", IT.Shoulder, 1, 0),
        ("BeltStrength", IT.Utility, 0, 0),
    };
    // name, piece name, station component name ("" = plain piece)
    static readonly (string, string, bool)[] Stations =
    {
        ("piece_workbench", "$piece_workbench", true), ("forge", "$piece_forge", true), ("piece_stonecutter", "$piece_stonecutter", true),
        ("piece_cauldron", "$piece_cauldron", true), ("piece_artisanstation", "$piece_artisanstation", true), ("blackforge", "$piece_blackforge", true),
        ("piece_magetable", "$piece_magetable", true), ("piece_MeadCauldron", "$piece_meadcauldron", true), ("piece_preptable", "$piece_preptable", true),
        ("piece_spinningwheel", "$piece_spinningwheel", false), ("windmill", "$piece_windmill", false), ("piece_beehive", "$piece_beehive", false),
        ("Beehive", "$piece_beehive", false),
    };
    static readonly string[] Vfx =
    {
        "vfx_BloodHit", "vfx_FireballHit", "vfx_HitSparks", "vfx_Potion_eitr_minor", "vfx_RockDestroyed", "vfx_StaffShield", "vfx_bush_leaf_puff",
        "vfx_creature_soothed", "vfx_poisonarrow_hit", "vfx_tar_hit", "vfx_troll_groundslam", "vfx_water_hit", "vfx_water_surface",
        "fx_hit_camshake", "fx_natureweapon_hit", "fx_summon_start", "vfx_Place_workbench", "vfx_arrowhit", "vfx_iceshard_hit",
    };
    static readonly string[] Sfx =
    {
        "sfx_Potion_eitr_minor", "sfx_arrow_hit", "sfx_beehive_hit", "sfx_bow_fire", "sfx_build_hammer_crystal", "sfx_crystal_destroyed",
        "sfx_deathsquito_attack", "sfx_deer_alerted", "sfx_dodge", "sfx_drink", "sfx_eat", "sfx_fire_loop", "sfx_fireball_hit",
        "sfx_ghost_alerted", "sfx_hit", "sfx_jump", "sfx_pickup", "sfx_rock_destroyed", "sfx_staff_elder_root_swing", "sfx_tar_hit",
        "sfx_trollfire_attack_slam_impact", "sfx_weapons_nature_root", "sfx_wolf_alerted", "sfx_wolf_haldor_howl", "sfx_build_cultivator",
    };
    // name, health, faction, boss, undead, drops ("Item:min:max"), a monster's attack ("damagetype:amount"; animals have none)
    static readonly (string, float, Character.Faction, bool, bool, string, string)[] Creatures_ =
    {
        ("Boar", 20, Character.Faction.AnimalsVeg, false, false, "RawMeat:1:2 LeatherScraps:1:2 TrophyBoar:0:1", ""),
        ("Deer", 10, Character.Faction.AnimalsVeg, false, false, "DeerHide:1:2 TrophyDeer:0:1", ""),
        ("Neck", 5, Character.Faction.AnimalsVeg, false, false, "", ""),
        ("Greyling", 20, Character.Faction.ForestMonsters, false, false, "Resin:1:1", "slash:5"),
        ("Greydwarf", 40, Character.Faction.ForestMonsters, false, false, "Wood:1:2 GreydwarfEye:1:1 TrophyGreydwarf:0:1", "blunt:10"),
        ("Troll", 600, Character.Faction.ForestMonsters, false, false, "TrollHide:5:5 Coins:20:50 TrophyTroll:0:1", "blunt:70"),
        ("Skeleton", 40, Character.Faction.Undead, false, true, "BoneFragments:1:2 TrophySkeleton:0:1", "slash:20"),
        ("Draugr", 100, Character.Faction.Undead, false, true, "Entrails:1:2", "slash:35"),
        ("Blob", 50, Character.Faction.Undead, false, false, "Ooze:1:2", "poison:20"),
        ("Leech", 60, Character.Faction.Undead, false, false, "Bloodbag:1:1", "poison:25"),
        ("Wraith", 100, Character.Faction.Undead, false, true, "Chain:1:1", "slash:40"),
        ("Wolf", 80, Character.Faction.MountainMonsters, false, false, "WolfPelt:1:2 WolfFang:1:1 WolfMeat:1:1 TrophyWolf:0:1", "slash:30"),
        ("Fenring", 200, Character.Faction.MountainMonsters, false, false, "WolfClaw:1:2", "slash:45"),
        ("Ulv", 120, Character.Faction.MountainMonsters, false, false, "WolfPelt:1:1", "slash:40"),
        ("Hatchling", 100, Character.Faction.MountainMonsters, false, false, "FreezeGland:1:3", "frost:30"),
        ("StoneGolem", 800, Character.Faction.MountainMonsters, false, false, "Crystal:3:6 Stone:5:10", "blunt:80"),
        ("Goblin", 150, Character.Faction.PlainsMonsters, false, false, "Coins:5:10", "slash:40"),
        ("GoblinShaman", 100, Character.Faction.PlainsMonsters, false, false, "GoblinTotem:0:1 TrophyGoblinShaman:0:1", "fire:25"),
        ("GoblinBrute", 800, Character.Faction.PlainsMonsters, false, false, "Coins:20:30", "blunt:90"),
        ("Deathsquito", 10, Character.Faction.PlainsMonsters, false, false, "Needle:1:2", "pierce:10"),
        ("Lox", 1000, Character.Faction.PlainsMonsters, false, false, "LoxPelt:2:3", "blunt:80"),
        ("Seeker", 180, Character.Faction.MistlandsMonsters, false, false, "Carapace:1:2", "pierce:12"),
        ("SeekerBrute", 2000, Character.Faction.MistlandsMonsters, false, false, "Carapace:5:8", "slash:100"),
        ("Gjall", 2500, Character.Faction.MistlandsMonsters, false, false, "Bilebag:1:1", "blunt:60"),
        ("Tick", 30, Character.Faction.MistlandsMonsters, false, false, "", "pierce:8"),
        ("Eikthyr", 500, Character.Faction.Boss, true, false, "HardAntler:3:3 TrophyEikthyr:1:1", "lightning:20"),
        ("gd_king", 2500, Character.Faction.Boss, true, false, "TrophyTheElder:1:1 AncientSeed:0:0", "blunt:60"),
        ("Bonemass", 5000, Character.Faction.Boss, true, true, "TrophyBonemass:1:1", "poison:80"),
        ("Dragon", 7500, Character.Faction.Boss, true, false, "TrophyDragonQueen:1:1", "frost:90"),
        ("GoblinKing", 10000, Character.Faction.Boss, true, false, "TrophyGoblinKing:1:1", "fire:110"),
        ("SeekerQueen", 12500, Character.Faction.Boss, true, false, "TrophySeekerQueen:1:1 QueenDrop:1:1", "pierce:120"),
    };

    public static GameObject Get(string name) => s_byName.TryGetValue(name, out var go) ? go : null;

    private static GameObject P(string name, bool net, bool persistent = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        if (net) { var nv = go.AddComponent<ZNetView>(); nv.m_persistent = persistent; Net.Add(go); }
        else NonNet.Add(go);
        s_byName[name] = go;
        return go;
    }

    private static void Register(GameObject go, bool net)
    {
        go.transform.SetParent(Holder.transform, false);
        go.SetActive(true);
        (net ? Net : NonNet).Add(go);
        s_byName[go.name] = go;
    }

    private static GameObject Visual(GameObject parent, string child, bool collider = true)
    {
        var v = new GameObject(child);
        v.transform.SetParent(parent.transform, false);
        // Each visual gets an empty mesh and a new Standard-shader material, while the game's
        // prefabs carry real models and textures.
        v.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = parent.name + "_mesh" };
        v.AddComponent<MeshRenderer>().sharedMaterial = Mat(parent.name);
        if (collider) v.AddComponent<BoxCollider>();
        return v;
    }

    private static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name + "_mat" };

    private static string English(string name) => Regex.Replace(name.Replace("_", " "), "(?<=[a-z])(?=[A-Z])", " ");

    private static ItemDrop.ItemData.SharedData Item(string name, IT type, int stack, float weight)
    {
        var go = P(name, true, true);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<Rigidbody>();
        Visual(go, "attach");
        var drop = go.AddComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        string key = "item_" + name.ToLowerInvariant();
        s.m_name = "$" + key; s.m_description = "$" + key + "_description";
        Words[key] = English(name); Words[key + "_description"] = "A " + English(name).ToLowerInvariant() + ".";
        s.m_itemType = type; s.m_maxStackSize = stack; s.m_weight = weight;
        // The icon is one sprite cut from a blank 4x4 texture, not the game's item art.
        s.m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)) };
        s.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "", m_attackStamina = 10f };
        s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "", m_attackStamina = 15f };
        Items.Add(go);
        return s;
    }

    private static Attack Atk(Attack.AttackType type, string anim, float stamina, float eitr, string projectile = null, float vel = 0f) => new Attack
    {
        m_attackType = type, m_attackAnimation = anim, m_attackStamina = stamina, m_attackEitr = eitr,
        m_attackProjectile = projectile != null ? Get(projectile) : null, m_projectileVel = vel, m_projectileVelMin = vel * 0.5f,
    };

    private static GameObject Effect(string name, bool sound)
    {
        var go = P(name, false);
        var child = new GameObject(sound ? "sfx" : "particles");
        child.transform.SetParent(go.transform, false);
        if (sound) child.AddComponent<AudioSource>();
        else { child.AddComponent<ParticleSystem>(); child.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = name + "_mat" }; }
        go.AddComponent<TimedDestruction>().m_timeout = sound ? 2f : 3f;
        return go;
    }

    private static DropTable Drops(string spec, int min, int max)
    {
        var t = new DropTable { m_dropMin = min, m_dropMax = max };
        foreach (var part in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(':');
            var item = Get(f[0]);
            if (item != null) t.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = int.Parse(f[1]), m_stackMax = int.Parse(f[2]), m_weight = 1f });
        }
        return t;
    }

    /// <summary>A monster's own weapon ("&lt;creature&gt;_attack"): its damage, a swing of the default reach every two seconds.</summary>
    private static GameObject CreatureWeapon(string creature, string spec)
    {
        var s = Item(creature + "_attack", IT.OneHandedWeapon, 1, 1f);
        var f = spec.Split(':');
        object damage = new HitData.DamageTypes();
        typeof(HitData.DamageTypes).GetField("m_" + f[0]).SetValue(damage, float.Parse(f[1]));
        s.m_damages = (HitData.DamageTypes)damage;
        s.m_skillType = Skills.SkillType.None;
        s.m_attack = Atk(Attack.AttackType.Horizontal, "attack", 0f, 0f);
        return Get(creature + "_attack");
    }

    public static void Build()
    {
        if (Holder != null) return;
        foreach (var (k, v) in new[] { ("msg_added", "Added"), ("msg_cantconsume", "You can't eat that right now"), ("msg_eitrrequired", "Not enough eitr"),
                     ("msg_isfull", "is full"), ("msg_nomore", "No more"), ("msg_skillup", "Skill improved"), ("msg_staminarequired", "Not enough stamina"), ("msg_youdied", "You died"),
                     ("msg_wrongbiome", "Can't be placed in this biome"), ("msg_notonground", "Must be placed on the ground"), ("msg_missingrequirement", "Missing requirements") })
            Words[k] = v;
        foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
            Words["skill_" + t.ToString().ToLowerInvariant()] = Regex.Replace(t.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        Holder = new GameObject("StandInContent");
        Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Holder);

        foreach (var n in Vfx) Effect(n, false);
        foreach (var n in Sfx) Effect(n, true);

        foreach (var (n, ttl) in new[] { ("bow_projectile", 10f), ("staff_fireball_projectile", 5f), ("staff_iceshard_projectile", 3f) })
        {
            var go = P(n, true, false);
            go.AddComponent<Rigidbody>();
            Visual(go, "visual", false);
            var pr = go.AddComponent<Projectile>();
            pr.m_ttl = ttl;
            pr.m_gravity = n == "bow_projectile" ? 5f : 0f;
        }
        var hitFx = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Get("vfx_FireballHit"), m_enabled = true } } };
        Get("staff_fireball_projectile").GetComponent<Projectile>().m_hitEffects = hitFx;

        foreach (var n in Materials)
        {
            var s = Item(n, IT.Material, 50, n == "Wood" || n == "Stone" ? 2f : 1f);
            if (n is "Bronze" or "Silver" or "BlackMetal" or "Copper" or "Tin" or "Iron" or "IronScrap" or "SilverOre") s.m_teleportable = false;
            if (n == "Coins") { s.m_maxStackSize = 999; s.m_weight = 0.01f; }
        }
        Item("RawMeat", IT.Material, 20, 1f);
        Item("Chain", IT.Material, 10, 6f);
        foreach (var n in Trophies) Item(n, IT.Trophy, 20, 2f);
        foreach (var (n, hp, st, ei, burn, regen) in Foods)
        {
            var s = Item(n, IT.Consumable, n.EndsWith("Soup") || n.EndsWith("Stew") || n == "QueensJam" || n == "SeekerAspic" ? 10 : 20, 1f);
            s.m_food = hp; s.m_foodStamina = st; s.m_foodEitr = ei; s.m_foodBurnTime = burn; s.m_foodRegen = regen;
            s.m_isDrink = n.StartsWith("Mead");
        }
        foreach (var (n, type, armor, move) in Armors)
        {
            var s = Item(n, type, 1, type == IT.Utility ? 1f : 3f);
            s.m_armor = armor; s.m_armorPerLevel = type == IT.Shoulder || type == IT.Utility ? 1f : 2f; s.m_movementModifier = move;
            s.m_maxQuality = 4; s.m_useDurability = true; s.m_maxDurability = 1000f; s.m_durabilityPerLevel = 200f;
            if (n.Contains("Mage")) s.m_eitrRegenModifier = n.Contains("Ashlands") ? 0.3f : 0.2f;
            s.m_setName = n.Contains("Mage") ? "mage" : n.Contains("TrollLeather") ? "trollleather" : "";
            s.m_setSize = s.m_setName.Length > 0 ? 3 : 0;
            if (type == IT.Helmet) s.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
            if (type == IT.Chest || type == IT.Legs || type == IT.Shoulder)
            {
                var go = Get(n);
                s.m_armorMaterial = Mat(n + "_armor");
                var skin = new GameObject("attach_skin");
                skin.transform.SetParent(go.transform, false);
                var smr = skin.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = new Mesh { name = n + "_skin" };
                smr.sharedMaterial = s.m_armorMaterial;
            }
        }

        var cultTable = P("_CultivatorPieceTable", false).AddComponent<PieceTable>();
        var hammerTable = P("_HammerPieceTable", false).AddComponent<PieceTable>();
        var hoeTable = P("_HoePieceTable", false).AddComponent<PieceTable>();
        void Weapon(string n, IT type, AS anim, Skills.SkillType skill, Action<ItemDrop.ItemData.SharedData> set)
        {
            var s = Item(n, type, 1, 2f);
            s.m_animationState = anim; s.m_skillType = skill; s.m_maxQuality = 4;
            s.m_useDurability = true; s.m_maxDurability = 200f; s.m_durabilityPerLevel = 50f; s.m_useDurabilityDrain = 1f;
            s.m_attackForce = 20f; s.m_backstabBonus = 3f; s.m_dodgeable = true; s.m_blockable = true;
            set(s);
        }
        Weapon("StaffFireball", IT.TwoHandedWeapon, AS.Staves, Skills.SkillType.ElementalMagic, s =>
        {
            s.m_damages = new HitData.DamageTypes { m_blunt = 10f, m_fire = 45f }; s.m_damagesPerLevel = new HitData.DamageTypes { m_fire = 5f };
            s.m_attack = Atk(Attack.AttackType.Projectile, "staff_fireball", 0f, 35f, "staff_fireball_projectile", 20f);
            s.m_secondaryAttack = Atk(Attack.AttackType.None, "", 0f, 0f);
        });
        Weapon("StaffIceShards", IT.TwoHandedWeapon, AS.Staves, Skills.SkillType.ElementalMagic, s =>
        {
            s.m_damages = new HitData.DamageTypes { m_pierce = 10f, m_frost = 10f };
            s.m_attack = Atk(Attack.AttackType.Projectile, "staff_rapidfire", 0f, 5f, "staff_iceshard_projectile", 30f);
            s.m_secondaryAttack = Atk(Attack.AttackType.None, "", 0f, 0f);
        });
        Weapon("StaffShield", IT.TwoHandedWeapon, AS.Staves, Skills.SkillType.BloodMagic, s =>
        {
            s.m_attack = Atk(Attack.AttackType.None, "staff_shield", 0f, 60f);
            s.m_secondaryAttack = Atk(Attack.AttackType.None, "", 0f, 0f);
        });
        Weapon("Bow", IT.Bow, AS.Bow, Skills.SkillType.Bows, s =>
        {
            s.m_damages = new HitData.DamageTypes { m_pierce = 22f };
            s.m_attack = Atk(Attack.AttackType.Projectile, "bow_fire", 8f, 0f, "bow_projectile", 50f);
            s.m_secondaryAttack = Atk(Attack.AttackType.None, "", 0f, 0f);
        });
        Weapon("Club", IT.OneHandedWeapon, AS.OneHanded, Skills.SkillType.Clubs, s =>
        {
            s.m_damages = new HitData.DamageTypes { m_blunt = 12f };
            s.m_attack = Atk(Attack.AttackType.Horizontal, "swing_axe", 6f, 0f);
            s.m_secondaryAttack = Atk(Attack.AttackType.Vertical, "axe_secondary", 12f, 0f);
        });
        foreach (var (n, pierce, pickaxe, tier) in new[] { ("PickaxeAntler", 15f, 30f, 0), ("PickaxeIron", 30f, 60f, 2) })
            Weapon(n, IT.TwoHandedWeapon, AS.TwoHandedClub, Skills.SkillType.Pickaxes, s =>
            {
                s.m_damages = new HitData.DamageTypes { m_pierce = pierce, m_pickaxe = pickaxe }; s.m_toolTier = tier;
                s.m_attack = Atk(Attack.AttackType.Vertical, "swing_pickaxe", 6f, 0f);
                s.m_secondaryAttack = Atk(Attack.AttackType.None, "", 0f, 0f);
            });
        Weapon("Cultivator", IT.Tool, AS.OneHanded, Skills.SkillType.Swords, s => { s.m_buildPieces = cultTable; s.m_attack = Atk(Attack.AttackType.None, "", 0f, 0f); });
        Weapon("Hammer", IT.Tool, AS.OneHanded, Skills.SkillType.Swords, s => { s.m_buildPieces = hammerTable; s.m_attack = Atk(Attack.AttackType.None, "", 0f, 0f); });
        Weapon("Hoe", IT.Tool, AS.OneHanded, Skills.SkillType.Swords, s => { s.m_buildPieces = hoeTable; s.m_attack = Atk(Attack.AttackType.None, "", 0f, 0f); });

        var placeFx = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Get("sfx_build_cultivator"), m_enabled = true } } };
        foreach (var (n, label, station) in Stations)
        {
            var go = P(n, true);
            go.layer = LayerMask.NameToLayer("piece");
            Visual(go, "model");
            var piece = go.AddComponent<Piece>();
            piece.m_name = label;
            piece.m_placeEffect = placeFx;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Get("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
            Words[label.Substring(1)] = English(n.Replace("piece_", ""));
            if (station) { var cs = go.AddComponent<CraftingStation>(); cs.m_name = label; }
            if (n.Contains("eehive"))
            {
                var bees = new GameObject("bees");
                bees.transform.SetParent(go.transform, false);
                bees.AddComponent<ParticleSystem>();
                bees.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("bees");
                bees.AddComponent<AudioSource>();
            }
            hammerTable.m_pieces.Add(go);
        }
        {
            var go = P("sapling_beech", true);
            Visual(go, "model");
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_sapling_beech"; piece.m_cultivatedGroundOnly = true; piece.m_groundOnly = true; piece.m_placeEffect = placeFx;
            piece.m_onlyInBiome = Heightmap.Biome.Meadows;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Get("Wood").GetComponent<ItemDrop>(), m_amount = 1 } };
            Words["piece_sapling_beech"] = "Beech sapling";
            cultTable.m_pieces.Add(go);
        }
        {
            var go = P("Pickable_Flint", true);
            go.layer = LayerMask.NameToLayer("item");
            Visual(go, "flint");
            var pick = go.AddComponent<Pickable>();
            pick.m_itemPrefab = Get("Flint");
            pick.m_amount = 1;
            pick.m_extraDrops = Drops("Flint:1:1", 0, 1);
            pick.m_pickEffector = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Get("sfx_pickup"), m_enabled = true } } };
        }
        var rockFx = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Get("vfx_RockDestroyed"), m_enabled = true },
            new EffectList.EffectData { m_prefab = Get("sfx_rock_destroyed"), m_enabled = true } } };
        foreach (var (n, label, drops, health) in new[] { ("mudpile", "$piece_mudpile", "IronScrap:1:2 WitheredBone:0:1", 30f),
            ("mudpile2", "$piece_mudpile", "IronScrap:1:2", 30f), ("mudpile_old", "$piece_mudpile", "IronScrap:1:2", 30f),
            ("mudpile_beacon", "$piece_mudpile", "IronScrap:1:2", 30f), ("silvervein", "$piece_deposit_silver", "SilverOre:1:2 Stone:0:1", 60f),
            ("silvervein_frac", "$piece_deposit_silver", "SilverOre:1:2", 60f), ("MineRock_Obsidian", "$piece_deposit_obsidian", "Obsidian:1:3", 60f) })
        {
            var go = P(n, true);
            go.layer = LayerMask.NameToLayer("static_solid");
            Visual(go, "model");
            var mr = go.AddComponent<MineRock5>();
            mr.m_name = label; mr.m_health = health; mr.m_minToolTier = n.StartsWith("mud") ? 0 : 2;
            mr.m_dropItems = Drops(drops, 1, 2);
            mr.m_destroyedEffect = rockFx;
            Words[label.Substring(1)] = English(n);
        }
        {
            var go = P("obsidian_rock", true);
            go.layer = LayerMask.NameToLayer("static_solid");
            Visual(go, "model");
            var d = go.AddComponent<Destructible>();
            d.m_health = 80f; d.m_minToolTier = 2; d.m_destroyedEffect = rockFx;
            go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Obsidian:2:4", 1, 1);
        }
        {
            var go = P("demister_ball", true, false);
            var ff = new GameObject("effects");
            ff.transform.SetParent(go.transform, false);
            ff.AddComponent<ParticleSystemForceField>();
            go.AddComponent<Mister>().m_radius = 0f;
        }

        foreach (var (n, hp, faction, boss, undead, drops, attack) in Creatures_)
        {
            GameObject go = Creatures.Make(n, hp, faction, boss, undead);
            if (go == null) continue;
            Register(go, true);
            if (attack.Length > 0) go.GetComponent<Humanoid>().m_defaultItems = new[] { CreatureWeapon(n, attack) };
            var cd = go.GetComponent<CharacterDrop>();
            if (cd != null)
                foreach (var part in drops.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = part.Split(':');
                    var item = Get(f[0]);
                    int min = int.Parse(f[1]), max = int.Parse(f[2]);
                    if (item != null) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_amountMin = Math.Max(1, min), m_amountMax = Math.Max(1, max), m_chance = min == 0 ? 0.1f : 1f });
                }
            Words["enemy_" + n.ToLowerInvariant()] = English(n);
        }

        foreach (var (n, label, ttl) in new[] { ("Burning", "$se_burning_name", 5f), ("Poison", "$se_poison_name", 10f), ("Wet", "$se_wet_name", 120f),
            ("Tared", "$se_tared_name", 30f), ("Warm", "$se_warm_name", 0f), ("Cold", "$se_cold_name", 0f), ("Freezing", "$se_freezing_name", 0f),
            ("Rested", "$se_rested_name", 480f), ("Frost", "$se_frost_name", 5f), ("Lightning", "$se_lightning_name", 2f), ("Spirit", "$se_spirit_name", 5f) })
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = n; se.m_name = label; se.m_ttl = ttl;
            if (n == "Wet") se.m_eitrRegenMultiplier = 0.85f;
            Effects.Add(se);
            Words[label.Substring(1)] = n;
        }
        foreach (var kv in new Dictionary<string, string>
        {
            { "item_weight", "Weight" }, { "item_stack", "Stack" }, { "item_quality", "Quality" }, { "item_durability", "Durability" },
            { "item_armor", "Armor" }, { "item_food_health", "Health" }, { "item_food_stamina", "Stamina" }, { "item_food_eitr", "Eitr" },
            { "item_food_duration", "Duration" }, { "item_food_regen", "Healing" }, { "item_staminause", "Stamina use" }, { "item_eitruse", "Eitr use" },
            { "item_knockback", "Knockback" }, { "item_backstab", "Backstab" }, { "item_movement_modifier", "Movement" },
            { "item_eitrregen_modifier", "Eitr regen" }, { "item_seteffect", "Set effect" }, { "item_parts", "Set parts" },
            { "item_consumeeffect", "Effect" }, { "item_crafter", "Crafted by" }, { "item_dlc", "DLC" }, { "msg_added", "Added" },
            { "inventory_damage", "Damage" }, { "inventory_blunt", "Blunt" }, { "inventory_slash", "Slash" }, { "inventory_pierce", "Pierce" },
            { "inventory_chop", "Chop" }, { "inventory_pickaxe", "Pickaxe" }, { "inventory_fire", "Fire" }, { "inventory_frost", "Frost" },
            { "inventory_lightning", "Lightning" }, { "inventory_poison", "Poison" }, { "inventory_spirit", "Spirit" }, { "inventory_pickup", "Pick up" },
        }) Words[kv.Key] = kv.Value;
    }
}

/// <summary>Boots the stand-in game: singletons, content and terrain (the main menu), then the saved world and the local player.</summary>
public static class StandInGame
{
    public static string Root;
    private const int Version = 1;
    private static string WorldFile => Path.Combine(Root, "worlds", "world.zdos");
    private static string PlayerFile => Path.Combine(Root, "characters", "player.fch");

    private static T Make<T>(string name, Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    public static void Boot(string root)
    {
        Root = root;
        Content.Build();
        foreach (var kv in Content.Words) Localization.instance.AddWord(kv.Key, kv.Value);
        new ZDOMan();
        WorldGenerator.instance = new WorldGenerator();
        Make<ZNet>("_ZNet");
        Make<ZNetScene>("_ZNetScene", s => { s.m_prefabs.AddRange(Content.Net); s.m_nonNetViewPrefabs.AddRange(Content.NonNet); });
        MakeObjectDB();
        Make<ZoneSystem>("_ZoneSystem");
        Make<EnvMan>("_EnvMan");
        Make<Console>("_Console");
        Make<Chat>("_Chat");
        Make<Hud>("_Hud");
        Make<MessageHud>("_MessageHud");
        Make<Menu>("_Menu");
        Make<InventoryGui>("_InventoryGui");
        Make<Minimap>("_Minimap");
        Make<StoreGui>("_StoreGui");
        Make<TextInput>("_TextInput");
        Make<GameCamera>("_GameCamera");
    }

    /// <summary>The ObjectDB with the game's own items and effects; the menu and the world scene each have one.</summary>
    private static void MakeObjectDB() => Make<ObjectDB>("_ObjectDB", db => { db.m_items.AddRange(Content.Items); db.m_StatusEffects.AddRange(Content.Effects); });

    /// <summary>
    /// The world scene, after the mods registered on the vanilla prefabs: a new ObjectDB wakes (Jotunn adds the mods'
    /// items in its Awake), then the saved world's objects load.
    /// </summary>
    public static void LoadWorld()
    {
        UnityEngine.Object.DestroyImmediate(ObjectDB.instance.gameObject);
        MakeObjectDB();
        if (!File.Exists(WorldFile)) { ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 0.5); return; }
        var pkg = new ZPackage(File.ReadAllBytes(WorldFile));
        pkg.ReadInt();
        ZNet.instance.SetNetTime(pkg.ReadDouble());
        Heightmap.StandInBiome = (Heightmap.Biome)pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) ZoneSystem.instance.SetGenerated(new Vector2i(pkg.ReadInt(), pkg.ReadInt()));
        ZDOMan.instance.Load(pkg);
    }

    public static Player SpawnLocalPlayer()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        if (prefab == null)
        {
            prefab = Player.StandInPrefab();
            prefab.transform.SetParent(Content.Holder.transform, false);
            prefab.SetActive(true);
            ZNetScene.instance.m_prefabs.Add(prefab);
        }
        ZPackage saved = File.Exists(PlayerFile) ? new ZPackage(File.ReadAllBytes(PlayerFile)) : null;
        Vector3 pos = new Vector3(0f, ZoneSystem.StandInGroundHeight, 0f);
        if (saved != null) { saved.ReadInt(); pos = saved.ReadVector3(); }
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.GetZDO().Persistent = false;
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        if (saved != null)
        {
            player.GetInventory().Load(saved.ReadPackage());
            player.GetSkills().Load(saved.ReadPackage());
            for (int n = saved.ReadInt(); n > 0; n--) player.m_customData[saved.ReadString()] = saved.ReadString();
        }
        return player;
    }

    public static void Save()
    {
        // The world and the player go to two files with this harness's own layout, not the game's
        // world and character save formats. Each file starts with the version int, and its fields
        // follow in the order that LoadWorld and SpawnLocalPlayer read them back.
        Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
        ZNetScene.instance.SyncPositions();
        var w = new ZPackage();
        w.Write(Version);
        w.Write(ZNet.instance.GetTimeSeconds());
        w.Write((int)Heightmap.StandInBiome);
        var zones = new List<Vector2i>(ZoneSystem.instance.GeneratedZones());
        w.Write(zones.Count);
        foreach (var z in zones) { w.Write(z.x); w.Write(z.y); }
        ZDOMan.instance.Save(w);
        File.WriteAllBytes(WorldFile, w.GetArray());

        Player p = Player.m_localPlayer;
        if (p == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(PlayerFile));
        var pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(p.transform.position);
        var inv = new ZPackage(); p.GetInventory().Save(inv); pkg.Write(inv);
        var sk = new ZPackage(); p.GetSkills().Save(sk); pkg.Write(sk);
        pkg.Write(p.m_customData.Count);
        foreach (var kv in p.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        File.WriteAllBytes(PlayerFile, pkg.GetArray());
    }

    /// <summary>Moves the clock forward to the time of day (0..1; 0.5 = noon).</summary>
    public static void SetTimeOfDay(float fraction) => EnvMan.instance?.SetDayFraction(fraction);
    public static void SetBiome(Heightmap.Biome biome) => Heightmap.StandInBiome = biome;
}
