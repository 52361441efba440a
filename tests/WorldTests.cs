/*
 * Checks the mod's world content in a running game: crystal drops from creatures and rocks,
 * natural and cultivated crystal formations and their regrowth, formation glow and ground
 * placement, and how legacy names and saved data carry over. Helpers spawn objects, count dropped
 * items by prefab name, and move network time forward. With applies settings for one test body,
 * restores the values it found, then clears dropped items so counts never leak into the next test.
 * One test loads a saved world in a separate host process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class WorldTests
{
    /// <summary>
    /// Formations and Crystals are matched by index: each formation yields the crystal at the same
    /// position, and the biome array in the first formation test follows the same order.
    /// </summary>
    private static readonly string[] Formations = { "MagicDawnquartzFormation", "MagicBurialAmberFormation", "MagicMireglassFormation",
        "MagicSkyfrostShardFormation", "MagicSunglassFormation", "MagicMistheartFormation" };
    private static readonly string[] Crystals = { "MagicDawnquartz", "Amber", "MagicMireglass", "MagicSkyfrostShard", "MagicSunglass", "MagicMistheart" };

    /// <summary>Items of a prefab lying in the world.</summary>
    private static int Lying(string prefab)
        => ItemDrop.s_instances.Where(d => d != null && Utils.GetPrefabName(d.gameObject) == prefab).Sum(d => d.m_itemData.m_stack);

    private static void ClearLying()
    {
        // The list is copied before destroying so the destroys cannot change the sequence being
        // enumerated; the following frame lets them take effect before anything is counted.
        foreach (var d in ItemDrop.s_instances.Where(d => d != null).ToList()) ZNetScene.instance.Destroy(d.gameObject);
        Game.S.Frames(1);
    }

    /// <summary>Runs body with settings set, restoring them afterwards.</summary>
    private static void With(Action body, params (string section, string key, string value)[] settings)
    {
        _ = Game.S;
        var cfg = TelneNia.MagicPlugin.Instance.Config;
        // Old values are captured in the same order as settings, so index i in the finally loop
        // restores exactly the setting it changed, even when body throws.
        var old = settings.Select(s => cfg[s.section, s.key].GetSerializedValue()).ToArray();
        try
        {
            foreach (var s in settings) Game.Run($"config {s.section} {s.key} {s.value}");
            body();
        }
        finally
        {
            for (int i = 0; i < settings.Length; i++) Game.Run($"config {settings[i].section} {settings[i].key} {old[i]}");
            ClearLying();
        }
    }

    /// <summary>Kills a spawned creature of the given level; the count of crystal it dropped.</summary>
    private static int Kill(string creature, int level, string crystal)
    {
        // Each kill starts from a fresh game with no drops lying, so the returned count is only
        // what this creature dropped, summed by stack size.
        Game.Fresh();
        ClearLying();
        var c = Game.Spawn(creature, 30f);
        // SetLevel is called only above level 1. Zero health then kills the creature, and one
        // frame lets its drops appear.
        if (level > 1) c.SetLevel(level);
        c.SetHealth(0f);
        Game.S.Frames(1);
        return Lying(crystal);
    }

    private static T Spawned<T>(string prefab, float distance = 30f) where T : Component
    {
        // Snapshotting the existing components first means the newly spawned instance is returned
        // rather than an older object of the same prefab; First throws if the spawn produced none.
        var before = UnityEngine.Object.FindObjectsOfType<T>();
        Game.Run($"spawn {prefab} 1 {distance}");
        Game.S.Frames(1);
        return UnityEngine.Object.FindObjectsOfType<T>().Except(before).First(c => Utils.GetPrefabName(c.gameObject) == prefab);
    }

    private static HitData Hit(Component at) => new HitData { m_damage = new HitData.DamageTypes { m_blunt = 500f }, m_toolTier = 4, m_point = at.transform.position };

    private static void AdvanceMinutes(float minutes)
    {
        // Moves network time forward by the given minutes plus one extra second, so a 240-minute
        // regrow has strictly passed, then waits so objects see the new time.
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + minutes * Pickable.SecondsPerMinute + 1.0);
        Game.Wait(1.2f);
    }

    [Fact]
    public void Eikthyr_AlwaysDrops5To7Dawnquartz_NotScaledByLevel()
    {
        try
        {
            // Level 1 three times and level 3 once all land in 5 to 7, so the boss drop ignores
            // level.
            for (int i = 0; i < 3; i++) Assert.InRange(Kill("Eikthyr", 1, "MagicDawnquartz"), 5, 7);
            Assert.InRange(Kill("Eikthyr", 3, "MagicDawnquartz"), 5, 7);
        }
        finally { ClearLying(); }
    }

    [Fact]
    public void Troll_DropsAmberWithLevelMultiplier()
        => With(() =>
        {
            // With the chance at 1 the drop is certain. Level 1 gives 1 or 2 and level 2 gives 2
            // or 4, the same roll doubled, so the count scales by level.
            Assert.Contains(Kill("Troll", 2, "Amber"), new[] { 2, 4 });
            Assert.InRange(Kill("Troll", 1, "Amber"), 1, 2);
        }, ("Resources", "TrollAmberChance", "1"));

    [Fact]
    public void Troll_ChanceZeroDropsNoAmber()
        => With(() => Assert.Equal(0, Kill("Troll", 3, "Amber")), ("Resources", "TrollAmberChance", "0"));

    [Fact]
    public void StoneGolem_Drops2To4SkyfrostShards()
        => With(() =>
        {
            Assert.InRange(Kill("StoneGolem", 1, "MagicSkyfrostShard"), 2, 4);
            // Level 2 gives 4, 6 or 8, which is the 2 to 4 roll of level 1 doubled.
            Assert.Contains(Kill("StoneGolem", 2, "MagicSkyfrostShard"), new[] { 4, 6, 8 });
        }, ("Resources", "StoneGolemSkyfrostChance", "1"));

    [Fact]
    public void GoblinShaman_Drops1To2Sunglass()
        => With(() => Assert.InRange(Kill("GoblinShaman", 1, "MagicSunglass"), 1, 2), ("Plains.Sunglass", "ShamanDropChance", "1"));

    [Fact]
    public void SeekerSoldier_Drops1To2Mistheart()
        => With(() => Assert.InRange(Kill("SeekerBrute", 1, "MagicMistheart"), 1, 2), ("Mistlands.Mistheart", "SeekerSoldierDropChance", "1"));

    [Fact]
    public void MudPile_DropsMireglassOnlyWhenFinished_AndOncePerPile()
        => With(() =>
        {
            Game.Fresh();
            Game.Equip("PickaxeIron");
            var pile = Spawned<MineRock5>("mudpile", 1.5f);
            // A single swing must not finish the pile, and no mireglass may drop before the pile
            // is gone.
            Game.Run("tap Mouse0", "wait 0.5");
            Assert.Equal(0, Lying("MagicMireglass"));
            Game.Run("key Mouse0 down", "wait 10", "key Mouse0 up");
            Assert.True(pile == null);
            Assert.InRange(Lying("MagicMireglass"), 1, 2);
            ClearLying();

            var done = Spawned<MineRock5>("mudpile2");
            // A pile whose ZDO carries the SunkenCrypts flag must give no mireglass even when
            // broken. The loop stops once Unity makes done compare equal to null.
            done.GetComponent<ZNetView>().GetZDO().Set(TelneNia.Biomes.Swamp.SunkenCrypts.Flag, true);
            for (int i = 0; i < 10 && done != null; i++) done.Damage(Hit(done));
            Game.S.Frames(1);
            Assert.Equal(0, Lying("MagicMireglass"));

            // Although it is set inside the body, this chance is still restored by With, which
            // captured the original value before the body ran.
            Game.Run("config Resources MudPileMireglassChance 0");
            for (int n = 0; n < 3; n++)
            {
                var none = Spawned<MineRock5>("mudpile");
                for (int i = 0; i < 10 && none != null; i++) none.Damage(Hit(none));
            }
            Game.S.Frames(1);
            Assert.Equal(0, Lying("MagicMireglass"));
        }, ("Resources", "MudPileMireglassChance", "1"));

    [Fact]
    public void SilverVeinAndObsidian_DropSkyfrostShards()
        => With(() =>
        {
            Game.Fresh();
            Game.Equip("PickaxeAntler");
            var vein = Spawned<MineRock5>("silvervein", 1.5f);
            // Two swings with the antler pickaxe drop neither ore nor shards. The iron pickaxe
            // then mines the vein out.
            Game.Run("tap Mouse0", "wait 1", "tap Mouse0", "wait 1");
            Assert.Equal(0, Lying("SilverOre") + Lying("MagicSkyfrostShard"));
            Game.Equip("PickaxeIron");
            Game.Run("key Mouse0 down", "wait 10", "key Mouse0 up");
            Assert.True(vein == null);
            Assert.InRange(Lying("MagicSkyfrostShard"), 1, 3);
            ClearLying();

            // One hit on an obsidian rock and breaking an obsidian deposit must each give exactly
            // one shard.
            var rock = Spawned<Destructible>("obsidian_rock");
            rock.Damage(Hit(rock));
            Game.S.Frames(1);
            Assert.Equal(1, Lying("MagicSkyfrostShard"));
            ClearLying();

            var deposit = Spawned<MineRock5>("MineRock_Obsidian");
            for (int i = 0; i < 10 && deposit != null; i++) deposit.Damage(Hit(deposit));
            Game.S.Frames(1);
            Assert.Equal(1, Lying("MagicSkyfrostShard"));
        }, ("Resources", "SilverVeinSkyfrostChance", "1"), ("Resources", "ObsidianSkyfrostChance", "1"));

    [Fact]
    public void Formations_OnePerBiome_SpawnInNewZones_Pick4_Regrow240Minutes()
    {
        var p = Game.Fresh();
        var biomes = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };
        // For each formation, checks its crystal, a yield of 4, a 240-minute regrow, no extra
        // drops, and exactly one vegetation entry in the matching biome with a maximum of 0.175.
        // Single throws on none or several.
        for (int i = 0; i < Formations.Length; i++)
        {
            var pick = ZNetScene.instance.GetPrefab(Formations[i]).GetComponent<Pickable>();
            Assert.Equal(Crystals[i], pick.m_itemPrefab.name);
            Assert.Equal(4, pick.m_amount);
            Assert.Equal(240f, pick.m_respawnTimeMinutes);
            Assert.Empty(pick.m_extraDrops.m_drops);
            var veg = ZoneSystem.instance.m_vegetation.Single(v => v.m_prefab != null && v.m_prefab.name == Formations[i]);
            Assert.Equal(biomes[i], veg.m_biome);
            Assert.Equal(0.175f, veg.m_max, 4);
        }
        var f = Spawned<Pickable>("MagicDawnquartzFormation", 2f);
        Assert.False(f.GetPicked());
        Game.Run("tap E", "tap E");
        Assert.Equal(4, p.GetInventory().CountItems("$item_magicdawnquartz"));
        // After the wait the formation reports picked and its MagicCrystals child is hidden. It
        // stays picked at 200 minutes; 40 more, with the extra seconds AdvanceMinutes adds, regrow
        // it and show the crystals again.
        Game.Wait(1.1f);
        Assert.True(f.GetPicked());
        Assert.False(f.transform.Find("MagicCrystals").gameObject.activeSelf);
        AdvanceMinutes(200f);
        Assert.True(f.GetPicked());
        AdvanceMinutes(40f);
        Assert.False(f.GetPicked());
        Assert.True(f.transform.Find("MagicCrystals").gameObject.activeSelf);
        ZNetScene.instance.Destroy(f.gameObject);
    }

    [Fact]
    public void Formations_YieldAndRegrowFollowTheirSettings()
        => With(() =>
        {
            var pick = ZNetScene.instance.GetPrefab("MagicMistheartFormation").GetComponent<Pickable>();
            // Only the Mistheart formation takes the Mistlands values, while Dawnquartz keeps 4,
            // so each formation reads its own section.
            Assert.Equal(7, pick.m_amount);
            Assert.Equal(60f, pick.m_respawnTimeMinutes);
            Assert.Equal(4, ZNetScene.instance.GetPrefab("MagicDawnquartzFormation").GetComponent<Pickable>().m_amount);
        }, ("Formations.Mistlands", "Yield", "7"), ("Formations.Mistlands", "RegrowMinutes", "60"));

    [Fact]
    public void GrownFormation_CultivatorPieceCostsTenInItsBiomeOnGround()
    {
        Game.Fresh();
        var table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        for (int i = 0; i < Formations.Length; i++)
        {
            // Each grown variant is the formation name plus Grown and must appear once in the
            // cultivator's table. SingleOrDefault gives null when the piece is absent and throws
            // on duplicates.
            var go = table.m_pieces.SingleOrDefault(x => x.name == Formations[i] + "Grown");
            Assert.NotNull(go);
            var piece = go.GetComponent<Piece>();
            Assert.Equal(Crystals[i], piece.m_resources.Single().m_resItem.name);
            Assert.Equal(10, piece.m_resources[0].m_amount);
            Assert.True(piece.m_resources[0].m_recover);
            Assert.True(piece.m_noInWater && piece.m_groundOnly && !piece.m_allowedInDungeons && !piece.m_cultivatedGroundOnly && piece.m_canBeRemoved);
            Assert.NotNull(piece.m_icon);
            Assert.Equal(180f, go.GetComponent<Pickable>().m_respawnTimeMinutes);
        }
        // The swamp piece is limited to its biome. Its cost follows GrowCost live: 25 while set,
        // and 10 again after With restores it.
        var swamp = ZNetScene.instance.GetPrefab("MagicMireglassFormationGrown").GetComponent<Piece>();
        Assert.Equal(Heightmap.Biome.Swamp, swamp.m_onlyInBiome);
        With(() => Assert.Equal(25, swamp.m_resources[0].m_amount), ("Formations.Swamp", "GrowCost", "25"));
        Assert.Equal(10, swamp.m_resources[0].m_amount);
    }

    [Fact]
    public void GrownFormation_PlantedInItsBiome_StartsEmpty_GrowsIn180Minutes_RemovalRefunds()
    {
        var p = Game.Fresh();
        int Sunglass() => p.GetInventory().CountItems("$item_magicsunglass");
        // The biome is reset to Meadows in finally so later tests do not run in Plains.
        try
        {
            // The first build happens outside Plains and must cost nothing. After switching to
            // Plains it costs 10, leaving 15.
            Game.Run("give MagicSunglass 25", "give Cultivator", "equip Cultivator", "build MagicSunglassFormationGrown");
            Assert.Equal(25, Sunglass());
            Game.Run("biome Plains", "build MagicSunglassFormationGrown");
            Assert.Equal(15, Sunglass());
            var f = UnityEngine.Object.FindObjectsOfType<Pickable>().Single(x => Utils.GetPrefabName(x.gameObject) == "MagicSunglassFormationGrown");
            // A freshly planted formation starts picked, so E gives nothing. It has not regrown at
            // 150 minutes and has regrown at 180.
            Game.Wait(1.1f);
            Assert.True(f.GetPicked());
            Game.Run("tap E");
            Assert.Equal(15, Sunglass());
            AdvanceMinutes(150f);
            Assert.True(f.GetPicked());
            AdvanceMinutes(30f);
            Assert.False(f.GetPicked());
            // Picking it gives 4, taking the count from 15 to 19. Removing it refunds the full
            // cost of 10, taking it from 19 to 29.
            Game.Run("tap E");
            Assert.Equal(19, Sunglass());
            Game.Run("remove", "remove");
            Assert.True(f == null);
            Assert.Equal(29, Sunglass());
        }
        finally { Game.Run("biome Meadows"); }
    }

    [Fact]
    public void FormationGlow_LightSixMetresScaledByGlowStrength()
    {
        Light L(string f) => ZNetScene.instance.GetPrefab(f).transform.Find("MagicCrystals").GetComponentInChildren<Light>(true);
        _ = Game.S;
        foreach (var f in Formations)
        {
            Assert.Equal(6f, L(f).range);
            // Intensity is 1.1 times the glow strength: 0.88 at the 0.8 these values imply, 2.2
            // with the setting at 2, and 0.88 again once restored.
            Assert.Equal(1.1f * 0.8f, L(f).intensity, 4);
        }
        With(() => Assert.Equal(1.1f * 2f, L("MagicSunglassFormation").intensity, 4), ("Formations", "GlowStrength", "2"));
        Assert.Equal(0.88f, L("MagicSunglassFormation").intensity, 4);
    }

    [Fact]
    public void GroundSnap_SettlesAFormationOnTheGroundOnce()
    {
        Game.Fresh();
        var prefab = ZNetScene.instance.GetPrefab("MagicSkyfrostShardFormation");
        var pos = new Vector3(5f, 0f, 40f);
        float ground = ZoneSystem.instance.GetGroundHeight(pos);
        // The formation is placed 0.6 m above the ground. After a second it must sit 0.07 m below
        // the ground, with magic_grounded set and the ZDO position matching, so the settled
        // position is stored on the ZDO.
        pos.y = ground + 0.6f;
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        Game.Wait(1f);
        Assert.Equal(ground - 0.07f, go.transform.position.y, 2);
        var zdo = go.GetComponent<ZNetView>().GetZDO();
        Assert.True(zdo.GetBool("magic_grounded", false));
        Assert.Equal(go.transform.position.y, zdo.GetPosition().y, 3);
        ZNetScene.instance.Destroy(go);
    }

    [Fact]
    public void OldCrystalClusters_AreDeletedNotSpawned()
    {
        Game.Fresh();
        string[] old = { "MagicDawnquartzCluster", "MagicBurialAmberCluster", "MagicBurialAmberClusterSmall", "MagicMireglassCluster",
            "MagicMireglassClusterSmall", "MagicSkyfrostCluster", "MagicSkyfrostClusterSmall", "MagicSunglassCluster",
            "MagicSunglassClusterSmall", "MagicMistheartCluster", "MagicMistheartClusterSmall" };
        int mark = Game.Mark();
        // One ZDO is made per retired cluster name, 1 m apart, plus a current formation nearby
        // that must survive, so removal goes by name and not by area.
        var zdos = old.Select((n, i) => ZDOMan.instance.CreateNewZDO(new Vector3(i, 0f, 60f), n.GetStableHashCode())).ToList();
        var keep = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 0f, 62f), "MagicMireglassFormation".GetStableHashCode());
        Game.S.Frames(2);
        foreach (var zdo in zdos)
        {
            Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
            Assert.Null(ZNetScene.instance.FindInstance(zdo.m_uid));
        }
        Assert.NotNull(ZNetScene.instance.FindInstance(keep.m_uid));
        Assert.Contains("Removing old crystal clusters", Game.Printed(mark));
        ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(keep.m_uid));
    }

    [Fact]
    public void LegacyNames_OldWandsAndBurialAmberLoadAsTheirNewItems()
    {
        _ = Game.S;
        var wand = ObjectDB.instance.GetItemPrefab("MagicDawnfeatherWand");
        Assert.NotNull(wand);
        Assert.Same(wand, ObjectDB.instance.GetItemPrefab("MagicThistlethornWand"));
        Assert.Same(wand, ObjectDB.instance.GetItemPrefab("MagicDawnbriarWand"));
        // Old names resolve, both as strings and as stable hashes, to the same prefab object, and
        // ZNetScene resolves the old amber hash too. An unknown name still gives null.
        Assert.Same(wand, ObjectDB.instance.GetItemPrefab("MagicDawnbriarWand".GetStableHashCode()));
        var amber = ObjectDB.instance.GetItemPrefab("Amber");
        Assert.Same(amber, ObjectDB.instance.GetItemPrefab("MagicBurialAmber"));
        Assert.Same(amber, ObjectDB.instance.GetItemPrefab("MagicBurialAmber".GetStableHashCode()));
        Assert.Same(ZNetScene.instance.GetPrefab("Amber"), ZNetScene.instance.GetPrefab("MagicBurialAmber".GetStableHashCode()));
        Assert.Null(ObjectDB.instance.GetItemPrefab("MagicNoSuchWand"));
    }

    /// <summary>
    /// A world saved with a formation, a crystal and a wand under its old name, started again by the host in a new process
    /// under the POV profile: the mod's prefabs are there before the saved objects are made, and the ObjectDB tags the mod's
    /// armour in its Awake.
    /// </summary>
    [Fact]
    public void SavedModObjects_ComeBackAfterARestart()
    {
        Game.Fresh();
        Game.Run("spawn MagicDawnquartzFormation 1 3", "spawn MagicDawnquartz 1 2");
        ZDOMan.instance.CreateNewZDO(new Vector3(1f, 0f, 2f), "MagicThistlethornWand".GetStableHashCode()).Persistent = true;
        Game.S.Frames(1);
        // The saved world file is copied into a temporary root, together with a config that
        // selects the POV profile and a script for the host to run.
        StandInGame.Save();
        string root = Path.Combine(Path.GetTempPath(), "telnenia-restart-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        Directory.CreateDirectory(Path.Combine(root, "worlds"));
        File.Copy(Path.Combine(Game.Root, "worlds", "world.zdos"), Path.Combine(root, "worlds", "world.zdos"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "PeltaLix.Eitrbound.cfg"), "[Balance]\nProfile = POV\n");
        File.WriteAllText(Path.Combine(root, "script.txt"), "near 4\ngive MagicHerdwardHood\nstatus\nquit\n");
        // Mod objects are removed from this process after the save, so the host must rebuild them
        // from the copied file.
        foreach (var z in UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(z => z.name.StartsWith("Magic")))
            ZNetScene.instance.Destroy(z.gameObject);

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), root, Path.Combine(root, "script.txt") })
            start.ArgumentList.Add(a);
        using var host = Process.Start(start);
        // Output is read to the end before waiting, so a full output pipe cannot stall the child.
        // The wait allows up to 120 seconds.
        string output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(120000));
        Directory.Delete(root, true);

        // The output must report no missing prefab, the formation and crystal at their spawn
        // distances, the old wand name loaded as Dawnfeather, and the hood with its POV defence
        // tag.
        Assert.DoesNotContain("no prefab", output);
        Assert.Contains("MagicDawnquartzFormation at 3 m", output);
        Assert.Contains("MagicDawnquartz at 2 m", output);
        Assert.Contains("MagicDawnfeatherWand at", output);
        Assert.Contains("MagicHerdwardHood x1 q1 pov.defence.base=RuneShield", output);
    }

    private static ZPackage Saved(params (string name, int stack)[] items)
    {
        // Clones Amber item data and gives each clone a temporary drop prefab with the requested
        // name, so the package records that name. Items go in row 0, one column apart.
        var src = new Inventory("src", null, 8, 4);
        int x = 0;
        foreach (var (name, stack) in items)
        {
            var it = ObjectDB.instance.GetItemPrefab("Amber").GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_stack = stack;
            it.m_gridPos = new Vector2i(x++, 0);
            it.m_dropPrefab = new GameObject(name);
            src.GetAllItems().Add(it);
        }
        var pkg = new ZPackage();
        src.Save(pkg);
        // The temporary objects are destroyed once saved, and the package is rewound so Load reads
        // from its start.
        foreach (var it in src.GetAllItems()) UnityEngine.Object.Destroy(it.m_dropPrefab);
        pkg.SetPos(0);
        return pkg;
    }

    [Fact]
    public void OversizedLegacyStacks_SplitAfterLoad_OverflowLostWithWarning()
    {
        _ = Game.S;
        int max = ObjectDB.instance.GetItemPrefab("Amber").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        var inv = new Inventory("big", null, 8, 4);
        // With a max of 50, this loads 107 legacy amber and 3 amber as 110 amber, split into
        // stacks of at most 50, all under the new name.
        inv.Load(Saved(("MagicBurialAmber", 2 * max + 7), ("Amber", 3)));
        Assert.Equal(2 * max + 10, inv.CountItems("$item_amber"));
        Assert.All(inv.GetAllItems(), i => Assert.True(i.m_stack <= max));
        Assert.All(inv.GetAllItems(), i => Assert.Equal("Amber", i.m_dropPrefab.name));

        int mark = Game.Mark();
        var small = new Inventory("small", null, 2, 1);
        // A 2 by 1 inventory holds only two full stacks, so of 3 times max only 2 times max fit;
        // the remaining max is lost and logged with its count.
        small.Load(Saved(("MagicBurialAmber", 3 * max)));
        Assert.Equal(2 * max, small.CountItems("$item_amber"));
        Assert.Contains(max + " Amber from a renamed item did not fit in the inventory and were lost", Game.Printed(mark));

        var plain = new Inventory("plain", null, 8, 4);
        // Items already under the current name load unchanged.
        plain.Load(Saved(("Amber", 5)));
        Assert.Equal(5, plain.CountItems("$item_amber"));
    }
}
