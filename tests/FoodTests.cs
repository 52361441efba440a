/*
 * Checks each mod food end to end: eating it through the console, the food slot values, the status
 * effect it grants, and its crafting recipe. Eat is the shared step that asserts the slot and
 * returns the granted SE_Stats for food-specific checks. RemoveStations cleans up stations that
 * tests spawn.
 */
using System.Linq;
using TelneNia.Spells;
using UnityEngine;
using Xunit;

namespace Tests;

public class FoodTests
{
    /// <summary>
    /// Destroys every crafting station through ZNetScene, then waits a frame so later tests no
    /// longer find them.
    /// </summary>
    internal static void RemoveStations()
    {
        foreach (var c in Object.FindObjectsOfType<CraftingStation>()) ZNetScene.instance.Destroy(c.gameObject);
        Game.S.Frames(1);
    }

    /// <summary>Eats the food with `use`; checks the food slot and returns the status effect on the player.</summary>
    private static SE_Stats Eat(Player p, string food, float hp, float stamina, float eitr, float time, float regen, string se)
    {
        Game.Run("give " + food, "use " + food);
        // Single also asserts that exactly one food is active, which holds because Game.Fresh
        // starts with no foods.
        var f = p.GetFoods().Single();
        Assert.Equal(food, f.m_name);
        Assert.Equal(hp, f.m_health);
        Assert.Equal(stamina, f.m_stamina);
        Assert.Equal(eitr, f.m_eitr);
        Assert.Equal(time, f.m_time);
        Assert.Equal(regen, f.m_item.m_shared.m_foodRegen);
        // An empty inventory shows that the single given item was consumed.
        Assert.Empty(p.GetInventory().GetAllItems());
        var e = p.GetSEMan().GetStatusEffects().OfType<SE_Stats>().Single(x => x.name == se);
        // Every food's status effect is expected to last 600 seconds, regardless of the food's own
        // duration.
        Assert.Equal(600f, e.m_ttl);
        return e;
    }

    [Fact]
    public void HoneyedTea_FoodWarmHoneyDrinkSoundAndCraftsTwo()
    {
        var p = Game.Fresh();
        var se = Eat(p, "MagicHoneyedTea", 8, 10, 30, 1200, 1, "SE_MagicWarmHoney");
        Assert.Equal(1.2f, se.m_eitrRegenMultiplier, 4);
        Game.S.Frames(1);
        // The drink effect is spawned on use and shows up by name a frame later.
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "fx_honeyedtea_drink");
        try
        {
            Game.Run("spawn piece_workbench 1 5", "give Honey 1", "give Dandelion 3", "give Raspberry 4", "craft MagicHoneyedTea");
            // One craft yields two teas, and all the ingredients are used up, leaving a single
            // stack.
            Assert.Equal(2, p.GetInventory().CountItems("$item_magichoneyedtea"));
            Assert.Single(p.GetInventory().GetAllItems());
        }
        finally { RemoveStations(); }
    }

    [Fact]
    public void WispEyeBroth_FoodWispSightElementalPlus5()
    {
        var p = Game.Fresh();
        var se = Eat(p, "MagicWispEyeBroth", 10, 12, 40, 1500, 1, "SE_MagicWispSight");
        Assert.Equal(1.15f, se.m_eitrRegenMultiplier, 4);
        Assert.Equal(Skills.SkillType.ElementalMagic, se.m_skillLevel);
        Assert.Equal(5f, se.m_skillLevelModifier);
    }

    [Fact]
    public void MireTurnipBrew_FoodLeechbloodBloodPlus5()
    {
        var p = Game.Fresh();
        var se = Eat(p, "MagicMireTurnipBrew", 14, 10, 50, 1800, 1, "SE_MagicLeechblood");
        Assert.Equal(1.15f, se.m_eitrRegenMultiplier, 4);
        Assert.Equal(Skills.SkillType.BloodMagic, se.m_skillLevel);
        Assert.Equal(5f, se.m_skillLevelModifier);
    }

    [Fact]
    public void SkyfrostChowder_FoodSkywarmthEitrAndStaminaRegen()
    {
        var p = Game.Fresh();
        var se = Eat(p, "MagicSkyfrostChowder", 20, 15, 65, 1800, 2, "SE_MagicSkywarmth");
        Assert.Equal(1.2f, se.m_eitrRegenMultiplier, 4);
        Assert.Equal(1.15f, se.m_staminaRegenMultiplier, 4);
    }

    [Fact]
    public void CloudberrySunTart_FoodSunlitEitrRegen25()
    {
        var p = Game.Fresh();
        var se = Eat(p, "MagicCloudberrySunTart", 25, 15, 75, 1800, 3, "SE_MagicSunlit");
        Assert.Equal(1.25f, se.m_eitrRegenMultiplier, 4);
    }

    [Fact]
    public void RoyalMistCustard_FoodMistfedSpellsCostTenPercentLess()
    {
        var p = Game.Fresh();
        // Without Mistfed, the cost passes through unchanged.
        Assert.Equal(100f, SpellCost.Apply(p, 100f), 3);
        Eat(p, "MagicRoyalMistCustard", 20, 12, 85, 1800, 3, "SE_MagicMistfed");
        Assert.Equal(90f, SpellCost.Apply(p, 100f), 3);
    }

    [Fact]
    public void RecipesAtTheirStationsWithTheirIngredientsMakeTwo()
    {
        Game.Fresh();
        foreach (var (food, station, level, needs) in new[]
                 {
                     ("MagicHoneyedTea", "piece_workbench", 1, "Honey 1, Dandelion 3, Raspberry 4"),
                     ("MagicWispEyeBroth", "piece_cauldron", 1, "GreydwarfEye 1, Blueberries 4, Carrot 2, Amber 1"),
                     ("MagicMireTurnipBrew", "piece_cauldron", 1, "Turnip 3, Ooze 1, Bloodbag 2, MagicMireglass 1"),
                     ("MagicSkyfrostChowder", "piece_cauldron", 2, "Onion 3, WolfMeat 1, FreezeGland 1, MagicSkyfrostShard 1"),
                     ("MagicCloudberrySunTart", "piece_cauldron", 3, "BarleyFlour 2, Cloudberry 4, ChickenEgg 1, MagicSunglass 1"),
                     ("MagicRoyalMistCustard", "piece_cauldron", 4, "RoyalJelly 3, MushroomMagecap 3, Sap 2, MagicMistheart 1"),
                 })
        {
            var r = ObjectDB.instance.m_recipes.Single(x => x.m_item != null && x.m_item.name == food);
            // Station, minimum level and yield are compared as one tuple, so a mismatch reports
            // all three.
            Assert.Equal((station, level, 2), (r.m_craftingStation.name, r.m_minStationLevel, r.m_amount));
            // Resource prefab names have the JVLmock_ prefix stripped, so they compare against the
            // plain ingredient names in the table.
            Assert.Equal(needs, string.Join(", ", r.m_resources.Select(q => q.m_resItem.name.Replace("JVLmock_", "") + " " + q.m_amount)));
        }
    }
}
