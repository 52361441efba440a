/*
 * Checks each added item's definition against the game's item database: crystals, wands, staffs
 * and three-piece armour sets. The static helpers at the top find an item by prefab name (S, D)
 * and its recipe (R), then assert the shape of one kind of item, so most tests are a single call
 * with the expected values. The lookup helpers call S first, so a missing prefab fails with a
 * message naming it rather than with a null reference. One test also crafts an item through
 * Game.Run commands and then counts what is left in the inventory.
 */
using System.Linq;
using TelneNia.Spells;
using UnityEngine;
using Xunit;

namespace Tests;

public class ItemTests
{
    /// <summary>
    /// Returns the shared data of the ObjectDB item whose GameObject name equals the prefab name
    /// exactly, failing the test if there is none.
    /// </summary>
    private static ItemDrop.ItemData.SharedData S(string prefab)
    {
        // Game.S is read and discarded only for its side effects, before ObjectDB.instance is
        // used; the Amber test starts the same way.
        _ = Game.S;
        // FirstOrDefault gives null for an unknown name, and the assertion below turns that into a
        // readable failure before GetComponent would throw.
        var go = ObjectDB.instance.m_items.FirstOrDefault(i => i.name == prefab);
        Assert.True(go != null, prefab + " is not in ObjectDB");
        return go.GetComponent<ItemDrop>().m_itemData.m_shared;
    }

    /// <summary>
    /// S is called only for its presence assertion. The result is the whole ItemData from
    /// GetItemPrefab, because the wand and staff checks pass the item itself to SpellBook, not just
    /// its shared data.
    /// </summary>
    private static ItemDrop.ItemData D(string prefab) { S(prefab); return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData; }

    /// <summary>
    /// Gives the first recipe whose output item has this name, or null when none exists; Crystal
    /// relies on that null to show an item cannot be crafted.
    /// </summary>
    private static Recipe R(string prefab) => ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == prefab);

    /// <summary>reqs: "Item amount perLevel" each.</summary>
    private static void Recipe(string prefab, string station, int level, params string[] reqs)
    {
        S(prefab);
        var r = R(prefab);
        // A recipe that exists but is disabled counts as no recipe.
        Assert.True(r != null && r.m_enabled, prefab + " has no recipe");
        Assert.Equal(station, r.m_craftingStation.name);
        Assert.Equal(level, r.m_minStationLevel);
        // Each requirement is flattened to "name amount amountPerLevel" and compared in recipe
        // order, so "Wood 6 3" means an m_amount of 6 and an m_amountPerLevel of 3. Reordering the
        // resources fails the test even when the totals are the same.
        Assert.Equal(reqs, r.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount + " " + q.m_amountPerLevel).ToArray());
    }

    /// <summary>
    /// Crystals are stackable materials with no recipe. The stack size defaults to 50 and none of
    /// the calls here override it.
    /// </summary>
    private static void Crystal(string prefab, int stack = 50)
    {
        var s = S(prefab);
        Assert.Equal(ItemDrop.ItemData.ItemType.Material, s.m_itemType);
        Assert.Equal(stack, s.m_maxStackSize);
        Assert.Null(R(prefab));
    }

    private static void Wand(string prefab, Skills.SkillType skill, string spell)
    {
        var d = D(prefab);
        Assert.Equal(ItemDrop.ItemData.ItemType.OneHandedWeapon, d.m_shared.m_itemType);
        Assert.Equal(skill, d.m_shared.m_skillType);
        // Every wand and staff here has four quality levels.
        Assert.Equal(4, d.m_shared.m_maxQuality);
        Assert.True(SpellBook.IsWand(d));
        // Because of ?.Id, an expected null passes when ForWeapon finds no spell, which is what
        // the Dawnfeather test expects.
        Assert.Equal(spell, SpellBook.ForWeapon(d, false)?.Id);
    }

    /// <summary>
    /// A null skill skips the skill check (the Kingbrand and Runelantern staffs), and the default
    /// blunt of -1 skips the damage check. The spell of each button is checked by Id: false asks
    /// for the primary, true for the secondary.
    /// </summary>
    private static void Staff(string prefab, Skills.SkillType? skill, string primary, string secondary, float blunt = -1f)
    {
        var d = D(prefab);
        if (skill.HasValue) Assert.Equal(skill.Value, d.m_shared.m_skillType);
        Assert.Equal(4, d.m_shared.m_maxQuality);
        Assert.False(SpellBook.IsWand(d));
        Assert.Equal(primary, SpellBook.ForWeapon(d, false)?.Id);
        Assert.Equal(secondary, SpellBook.ForWeapon(d, true)?.Id);
        if (blunt >= 0f) Assert.Equal(blunt, d.m_shared.m_damages.m_blunt);
    }

    /// <summary>Armour hood/chest/legs, +2 per level (hood 1), movement 0, eitr regen per piece, a 3-piece set giving setEffect.</summary>
    private static void Armor(string[] pieces, float[] armor, float regen, string station, int level, string setEffect, string[][] items)
    {
        // Index 0 is the head piece, 1 the chest and 2 the legs. The armor and items arrays follow
        // the same order.
        for (int i = 0; i < 3; i++)
        {
            var s = S(pieces[i]);
            Assert.Equal(armor[i], s.m_armor);
            // The head piece gains 1 armour per quality level and the other two gain 2.
            Assert.Equal(i == 0 ? 1f : 2f, s.m_armorPerLevel);
            // The 4 is a decimal precision, so 0.05 matches any value that rounds to 0.0500.
            Assert.Equal(regen, s.m_eitrRegenModifier, 4);
            Assert.Equal(0f, s.m_movementModifier);
            Assert.Equal(4, s.m_maxQuality);
            Assert.Equal(3, s.m_setSize);
            Assert.Equal(setEffect, s.m_setStatusEffect?.name);
            // Unlike Recipe, the recipe's enabled flag is not checked here.
            var r = R(pieces[i]);
            Assert.Equal(station, r.m_craftingStation.name);
            Assert.Equal(level, r.m_minStationLevel);
            // Only resource names are compared, in recipe order; amounts are not checked for
            // armour.
            Assert.Equal(items[i], r.m_resources.Select(q => q.m_resItem.name).ToArray());
        }
        // The slot types are checked after the loop, against the same index order.
        Assert.Equal(ItemDrop.ItemData.ItemType.Helmet, S(pieces[0]).m_itemType);
        Assert.Equal(ItemDrop.ItemData.ItemType.Chest, S(pieces[1]).m_itemType);
        Assert.Equal(ItemDrop.ItemData.ItemType.Legs, S(pieces[2]).m_itemType);
    }

    [Fact]
    public void Dawnquartz_Stack50Weight05NotCraftable()
    {
        // Crystal checks type, stack and that no recipe exists; the weight is checked separately
        // because the other crystals don't assert one.
        Crystal("MagicDawnquartz");
        Assert.Equal(0.5f, S("MagicDawnquartz").m_weight);
    }

    [Fact]
    public void DawnfeatherWand_RecipeStatsDartAndCraftsAtWorkbench()
    {
        // Game.Fresh gives the player whose inventory is counted after crafting.
        var p = Game.Fresh();
        // With "Wood 6 3", the level-1 craft uses 6 Wood and 3 MagicDawnquartz, along with 3 Flint
        // and 2 Feathers.
        Recipe("MagicDawnfeatherWand", "piece_workbench", 1, "Wood 6 3", "MagicDawnquartz 3 2", "Flint 3 1", "Feathers 2 1");
        Wand("MagicDawnfeatherWand", Skills.SkillType.ElementalMagic, null);
        var s = S("MagicDawnfeatherWand");
        Assert.Equal(150f, s.m_maxDurability);
        Assert.Equal(50f, s.m_durabilityPerLevel);
        Assert.Equal(ItemDrop.ItemData.AnimationState.OneHanded, s.m_animationState);
        // Assert.Same would also pass if both sides were null, so the NotNull check below makes
        // sure the dart projectile is actually set.
        Assert.Same(TelneNia.Biomes.Meadows.MeadowsSpells.DartProjectile, s.m_attack.m_attackProjectile);
        Assert.NotNull(s.m_attack.m_attackProjectile);
        // The finally removes the spawned stations even when an assertion fails.
        try
        {
            // One more MagicDawnquartz is given than the recipe needs, so the 1 left over
            // afterwards shows that exactly 3 were spent.
            Game.Run("spawn piece_workbench 1 5", "give Wood 6", "give MagicDawnquartz 4", "give Flint 3", "give Feathers 2", "craft MagicDawnfeatherWand");
            var inv = p.GetInventory();
            Assert.Equal(1, inv.CountItems("$item_magicdawnfeatherwand"));
            Assert.Equal(1, inv.CountItems("$item_magicdawnquartz"));
            // All 6 Wood were given and all 6 consumed, so none remain; the count uses the item's
            // localised name token, read from S.
            Assert.Equal(0, inv.CountItems(S("Wood").m_name));
        }
        finally { FoodTests.RemoveStations(); }
    }

    [Fact]
    public void StagcrownStaff_RecipeBloodMagicHartsBoundHivecall()
    {
        // This staff needs a level-2 workbench, while the Dawnfeather wand needs only level 1.
        Recipe("MagicStagcrownStaff", "piece_workbench", 2, "Wood 10 5", "HardAntler 1 1", "MagicDawnquartz 6 3", "LeatherScraps 2 1");
        Staff("MagicStagcrownStaff", Skills.SkillType.BloodMagic, "meadows_hartsbound", "meadows_hivecall");
    }

    /// <summary>
    /// The Herdward pieces differ only in that the tunic also needs Feathers.
    /// </summary>
    [Fact]
    public void HerdwardSet_Armour2RegenFivePercentWorkbench1()
        => Armor(new[] { "MagicHerdwardHood", "MagicHerdwardTunic", "MagicHerdwardLeggings" }, new[] { 2f, 2f, 2f }, 0.05f, "piece_workbench", 1, "SE_MagicHerdward",
            new[] { new[] { "DeerHide", "LeatherScraps", "MagicDawnquartz" }, new[] { "DeerHide", "LeatherScraps", "Feathers", "MagicDawnquartz" }, new[] { "DeerHide", "LeatherScraps", "MagicDawnquartz" } });

    [Fact]
    public void Amber_IsTheBlackForestCrystal_NoNewItem()
    {
        // The test reads vanilla data only, so it starts Game.S itself instead of going through S.
        _ = Game.S;
        Assert.DoesNotContain(ObjectDB.instance.m_items, i => i.name == "MagicBurialAmber");
        var amber = ObjectDB.instance.m_items.First(i => i.name == "Amber");
        // The wand's requirement must be the vanilla Amber GameObject itself, not a copy with the
        // same name.
        Assert.Contains(R("MagicWispwoodWand").m_resources, q => q.m_resItem.gameObject == amber);
        // The Troll's drop table includes the same Amber prefab, which gives players a way to
        // obtain the crystal.
        Assert.Contains(ZNetScene.instance.GetPrefab("Troll").GetComponent<CharacterDrop>().m_drops, d => d.m_prefab == amber);
    }

    [Fact]
    public void WispwoodWand_RecipeElementalWispSeeker()
    {
        Recipe("MagicWispwoodWand", "forge", 1, "FineWood 6 3", "GreydwarfEye 4 2", "Amber 3 2", "Bronze 1 1");
        Wand("MagicWispwoodWand", Skills.SkillType.ElementalMagic, "blackforest_wispseeker");
    }

    [Fact]
    public void AmbersapStaff_RecipeBloodAmberEntombBarrowLantern()
    {
        Recipe("MagicAmbersapStaff", "forge", 1, "FineWood 4 2", "Resin 8 4", "Amber 8 4", "Bronze 2 1");
        Staff("MagicAmbersapStaff", Skills.SkillType.BloodMagic, "blackforest_amberentomb", "blackforest_barrowlantern");
    }

    [Fact]
    public void BarrowgroveSet_Armour344Regen7Workbench2()
        => Armor(new[] { "MagicBarrowgroveHood", "MagicBarrowgroveTunic", "MagicBarrowgroveLeggings" }, new[] { 3f, 4f, 4f }, 0.07f, "piece_workbench", 2, "SE_MagicBarrowgrove",
            new[] { new[] { "TrollHide", "Bronze", "Amber" }, new[] { "TrollHide", "Bronze", "Amber", "LeatherScraps" }, new[] { "TrollHide", "Bronze", "Amber", "BoneFragments" } });

    /// <summary>
    /// Checks only the Crystal shape: a material stacking to 50 with no recipe.
    /// </summary>
    [Fact]
    public void Mireglass_CloneOfAmberNotCraftable() => Crystal("MagicMireglass");

    [Fact]
    public void LeechfangWand_RecipeBloodSiphonTether()
    {
        Recipe("MagicLeechfangWand", "piece_workbench", 3, "ElderBark 6 3", "Bloodbag 4 2", "MagicMireglass 3 2", "WitheredBone 2 1");
        Wand("MagicLeechfangWand", Skills.SkillType.BloodMagic, "swamp_siphontether");
    }

    [Fact]
    public void BogtideStaff_RecipeElementalGraveTideRotBloom()
    {
        Recipe("MagicBogtideStaff", "piece_workbench", 3, "ElderBark 10 5", "WitheredBone 6 3", "Ooze 4 2", "MagicMireglass 8 4");
        Staff("MagicBogtideStaff", Skills.SkillType.ElementalMagic, "swamp_gravetide", "swamp_rotbloom");
    }

    [Fact]
    public void MireboundSet_Armour688Regen9Workbench3()
        => Armor(new[] { "MagicMireboundHood", "MagicMireboundTunic", "MagicMireboundLeggings" }, new[] { 6f, 8f, 8f }, 0.09f, "piece_workbench", 3, "SE_MagicMirebound",
            new[] { new[] { "Root", "Bloodbag", "Guck", "MagicMireglass" }, new[] { "Root", "ElderBark", "Ooze", "MagicMireglass" }, new[] { "Root", "ElderBark", "Guck", "MagicMireglass" } });

    [Fact]
    public void SkyfrostShard_Stack50NotCraftable() => Crystal("MagicSkyfrostShard");

    [Fact]
    public void WolfcallWand_RecipeBloodSpiritHowl()
    {
        Recipe("MagicWolfcallWand", "forge", 2, "Silver 4 2", "WolfFang 4 2", "WolfPelt 2 1", "MagicSkyfrostShard 3 2");
        Wand("MagicWolfcallWand", Skills.SkillType.BloodMagic, "mountain_spirithowl");
    }

    /// <summary>
    /// The 20 passed to Staff is the expected base blunt damage of the staff's melee swing.
    /// </summary>
    [Fact]
    public void GolemheartStaff_RecipeElementalBlunt20BastionGaleStep()
    {
        Recipe("MagicGolemheartStaff", "forge", 2, "Silver 8 4", "Obsidian 6 3", "Crystal 4 2", "MagicSkyfrostShard 8 4");
        Staff("MagicGolemheartStaff", Skills.SkillType.ElementalMagic, "mountain_crystalbastion", "mountain_galestep", 20f);
    }

    [Fact]
    public void PeakhowlSet_Armour12_14_14Regen11Forge2()
        => Armor(new[] { "MagicPeakhowlHood", "MagicPeakhowlTunic", "MagicPeakhowlLeggings" }, new[] { 12f, 14f, 14f }, 0.11f, "forge", 2, "SE_MagicPeakhowl",
            new[] { new[] { "WolfPelt", "TrophyWolf", "Silver", "MagicSkyfrostShard" }, new[] { "WolfPelt", "Silver", "WolfFang", "MagicSkyfrostShard" }, new[] { "WolfPelt", "Silver", "WolfClaw", "MagicSkyfrostShard" } });

    [Fact]
    public void Sunglass_CrystalNotCraftable() => Crystal("MagicSunglass");

    [Fact]
    public void SquitoneedleWand_RecipeElementalNeedleVolley()
    {
        Recipe("MagicSquitoneedleWand", "forge", 3, "BlackMetal 4 2", "Needle 6 3", "LinenThread 2 1", "MagicSunglass 3 2");
        Wand("MagicSquitoneedleWand", Skills.SkillType.ElementalMagic, "plains_needlevolley");
    }

    [Fact]
    public void KingbrandStaff_RecipeBlunt30PitchGeyserKingbrand()
    {
        Recipe("MagicKingbrandStaff", "forge", 3, "BlackMetal 10 5", "Tar 6 3", "GoblinTotem 2 1", "MagicSunglass 8 4");
        // A null skill leaves the staff's skill type unchecked; the primary and secondary spells
        // and the blunt of 30 are still checked.
        Staff("MagicKingbrandStaff", null, "plains_pitchgeyser", "plains_kingbrand", 30f);
    }

    /// <summary>
    /// The set effect's name, SE_MagicSunsworn, does not follow the set's name, unlike the
    /// Herdward, Barrowgrove, Mirebound and Peakhowl sets.
    /// </summary>
    [Fact]
    public void SunscorchedSet_Armour12_18_16Regen6Forge3()
        => Armor(new[] { "MagicSunscorchedHood", "MagicSunscorchedRobe", "MagicSunscorchedLeggings" }, new[] { 12f, 18f, 16f }, 0.06f, "forge", 3, "SE_MagicSunsworn",
            new[] { new[] { "LinenThread", "LoxPelt", "BlackMetal", "MagicSunglass" }, new[] { "LinenThread", "LoxPelt", "BlackMetal", "MagicSunglass" }, new[] { "LinenThread", "LoxPelt", "BlackMetal", "MagicSunglass" } });

    [Fact]
    public void Mistheart_CrystalNotCraftable() => Crystal("MagicMistheart");

    [Fact]
    public void EchochitinWand_RecipeGaldrElementalEchoPulse()
    {
        Recipe("MagicEchochitinWand", "piece_magetable", 1, "Carapace 6 3", "YggdrasilWood 4 2", "ScaleHide 2 1", "MagicMistheart 3 2");
        Wand("MagicEchochitinWand", Skills.SkillType.ElementalMagic, "mistlands_echopulse");
    }

    [Fact]
    public void RunelanternStaff_RecipeBlunt34GravityWellMistwalk()
    {
        Recipe("MagicRunelanternStaff", "piece_magetable", 1, "YggdrasilWood 6 3", "BlackCore 2 1", "Eitr 6 3", "MagicMistheart 8 4");
        Staff("MagicRunelanternStaff", null, "mistlands_gravitywell", "mistlands_mistwalk", 34f);
    }

    /// <summary>
    /// The Mistseer sets use the mage table at level 1, and the head piece is a Cowl rather than a
    /// Hood.
    /// </summary>
    [Fact]
    public void MistseerSet_Armour14_22_20Regen8Galdr1()
        => Armor(new[] { "MagicMistseerCowl", "MagicMistseerRobe", "MagicMistseerLeggings" }, new[] { 14f, 22f, 20f }, 0.08f, "piece_magetable", 1, "SE_MagicClearSight",
            new[] { new[] { "ScaleHide", "Carapace", "Eitr", "MagicMistheart" }, new[] { "ScaleHide", "Carapace", "Eitr", "MagicMistheart" }, new[] { "ScaleHide", "Carapace", "Eitr", "MagicMistheart" } });
}
