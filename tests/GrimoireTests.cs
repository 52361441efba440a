/*
 * Checks the grimoire end to end in the booted game. Book tiers and spell pages are read from
 * ObjectDB item data and recipes. Pages are inscribed with "use" console lines, and spells are
 * cast by tapping G under the Direct control scheme. Each test starts from Start, which resets the
 * player and empties GrimoireBook's static cooldown table, because both the session and that table
 * last for the whole run. Tests that change a config value put it back in a finally block so later
 * tests see the default. Eitr and damage expectations come from TideCost and TideHit, with the
 * caster starting from a fresh 200 eitr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TelneNia.Grimoire;
using TelneNia.Spells;
using UnityEngine;
using Xunit;

namespace Tests;

public class GrimoireTests
{
    /// <summary>
    /// Grave Tide is one of the two spells that Bogtide staff offers, which the Pages test asserts.
    /// Holding this staff therefore lets a book with TidePage inscribed cast Tide.
    /// </summary>
    private const string Staff = "MagicBogtideStaff", Tide = "swamp_gravetide", TidePage = "MagicPageGraveTide";
    /// <summary>
    /// One paid cast from a fresh 200 eitr leaves 200 - 26 = 174, which several tests assert.
    /// </summary>
    private const float TideCost = 26f;

    // Grave Tide's blunt at the caster's power now (before the cast raises the skill).
    private static float TideHit(Player p) =>
        26f * SpellBook.PowerFor(p, Skills.SkillType.ElementalMagic, p.GetCurrentWeapon()) * Balance.DamageFactor(Tide);

    // Grimoire cooldowns live in a static table for the whole run; tests start from none.
    internal static void ClearCooldowns() =>
        ((Dictionary<string, float>)typeof(GrimoireBook).GetField("NextCast", BindingFlags.NonPublic | BindingFlags.Static)!
            .GetValue(null)).Clear();

    /// <summary>
    /// Removes every "&lt;...&gt;" run, so "&lt;b&gt;Grave Tide&lt;/b&gt;" becomes "Grave Tide" and
    /// text assertions can ignore rich-text markup.
    /// </summary>
    internal static string Plain(string s) => Regex.Replace(s, "<[^>]+>", "");

    // Fresh, with no grimoire cooldown left from an earlier test.
    internal static Player Start(float eitr = 200f)
    {
        var p = Game.Fresh(eitr);
        // This runs after Fresh has settled the player, so no cooldown from an earlier test
        // survives into this one.
        ClearCooldowns();
        return p;
    }

    internal static void Direct(Action body)
    {
        // Under Direct, tapping G casts the selected grimoire spell. The finally block switches
        // back to Cycle even when an assertion throws, so later tests, which expect Cycle, are not
        // left in Direct.
        Game.Run("config Controls Scheme Direct");
        try { body(); }
        finally { Game.Run("config Controls Scheme Cycle"); }
    }

    /// <summary>Wears the book with the given pages inscribed and holds the staff.</summary>
    internal static ItemDrop.ItemData Book(string book, params string[] pages)
    {
        // The book goes on first because inscribing needs a grimoire in the utility slot; without
        // one the page is refused. The staff is equipped last.
        var b = Game.Equip(book);
        // Pages are inscribed in order. Past the book's slot count, each new page drops the oldest
        // inscription, so only the last pages stay.
        foreach (var page in pages) Game.Run($"give {page}", $"use {page}");
        Game.Equip(Staff);
        return b;
    }

    /// <summary>
    /// Takes the first recipe that makes the prefab. First throws if there is none, which fails the
    /// test.
    /// </summary>
    private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == prefab);

    /// <summary>
    /// Skips zero-amount entries and keeps recipe order, for example "LeatherScraps:8 DeerHide:4
    /// ...".
    /// </summary>
    private static string Ingredients(Recipe r) =>
        string.Join(" ", r.m_resources.Where(q => q.m_amount > 0).Select(q => q.m_resItem.name + ":" + q.m_amount));

    [Fact]
    public void Tiers_UtilityBooksWithSlotsRegenAndRecipe()
    {
        var p = Game.Fresh();
        var tiers = new (string prefab, int slots, float regen, string station, int level, string recipe)[]
        {
            ("MagicGrimoire1", 1, 0.10f, "$piece_workbench", 2, "LeatherScraps:8 DeerHide:4 MagicDawnquartz:6 HardAntler:2"),
            ("MagicGrimoire2", 1, 0.15f, "$piece_workbench", 3, "TrophyTheElder:1 Amber:8 TrollHide:4 Bronze:2"),
            ("MagicGrimoire3", 2, 0.20f, "$piece_workbench", 3, "TrophyBonemass:1 MagicMireglass:10 ElderBark:6 WitheredBone:4"),
            ("MagicGrimoire4", 2, 0.25f, "$piece_workbench", 4, "TrophyDragonQueen:1 MagicSkyfrostShard:10 WolfPelt:4 Silver:4"),
            ("MagicGrimoire5", 3, 0.25f, "$piece_workbench", 5, "TrophyGoblinKing:1 MagicSunglass:10 LoxPelt:4 BlackMetal:4"),
            ("MagicGrimoire6", 3, 0.30f, "$piece_magetable", 2, "TrophySeekerQueen:1 MagicMistheart:10 ScaleHide:6 QueenDrop:2"),
        };
        foreach (var t in tiers)
        {
            // Each book is equipped over the previous one. The regen assertion expects only the
            // newest book to count, for example 0.15 for tier 2 rather than 0.10 + 0.15.
            var book = Game.Equip(t.prefab);
            Assert.Equal(ItemDrop.ItemData.ItemType.Utility, book.m_shared.m_itemType);
            Assert.Equal(1f, book.m_shared.m_weight);
            Assert.Same(book, GrimoireBook.Equipped(p));
            Assert.Equal(t.slots, GrimoireBook.TierOf(book).Slots);
            // Compared to 3 decimal places to absorb float error.
            Assert.Equal(t.regen, p.GetEquipmentEitrRegenModifier(), 3);
            var r = RecipeOf(t.prefab);
            Assert.Equal((t.station, t.level), (r.m_craftingStation.m_name, r.m_minStationLevel));
            Assert.Equal(t.recipe, Ingredients(r));
        }
    }

    [Fact]
    public void Pages_TwelveStaffSpellPages()
    {
        Game.Fresh();
        // The pages are only read from prefabs, never given. Each page's spell must be either the
        // primary or the secondary spell of its staff.
        var pages = new (string prefab, string spell, string station, int level, string staff)[]
        {
            ("MagicPageHartsBound", "meadows_hartsbound", "$piece_workbench", 2, "MagicStagcrownStaff"),
            ("MagicPageHivecall", "meadows_hivecall", "$piece_workbench", 2, "MagicStagcrownStaff"),
            ("MagicPageAmberEntomb", "blackforest_amberentomb", "$piece_workbench", 3, "MagicAmbersapStaff"),
            ("MagicPageBarrowLantern", "blackforest_barrowlantern", "$piece_workbench", 3, "MagicAmbersapStaff"),
            ("MagicPageGraveTide", "swamp_gravetide", "$piece_workbench", 3, "MagicBogtideStaff"),
            ("MagicPageRotBloom", "swamp_rotbloom", "$piece_workbench", 3, "MagicBogtideStaff"),
            ("MagicPageCrystalBastion", "mountain_crystalbastion", "$piece_workbench", 4, "MagicGolemheartStaff"),
            ("MagicPageGaleStep", "mountain_galestep", "$piece_workbench", 4, "MagicGolemheartStaff"),
            ("MagicPagePitchGeyser", "plains_pitchgeyser", "$piece_workbench", 5, "MagicKingbrandStaff"),
            ("MagicPageKingbrand", "plains_kingbrand", "$piece_workbench", 5, "MagicKingbrandStaff"),
            ("MagicPageGravityWell", "mistlands_gravitywell", "$piece_magetable", 1, "MagicRunelanternStaff"),
            ("MagicPageMistwalk", "mistlands_mistwalk", "$piece_magetable", 1, "MagicRunelanternStaff"),
        };
        foreach (var pg in pages)
        {
            var item = ObjectDB.instance.GetItemPrefab(pg.prefab).GetComponent<ItemDrop>().m_itemData;
            Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, item.m_shared.m_itemType);
            Assert.Equal((10, 0.1f), (item.m_shared.m_maxStackSize, item.m_shared.m_weight));
            Assert.Equal(pg.spell, GrimoireBook.SpellOfPage(item));
            var spell = SpellBook.Get(pg.spell);
            Assert.Equal("Spell page: " + Localization.instance.Localize(spell.Name), Localization.instance.Localize(item.m_shared.m_name));
            var staff = ObjectDB.instance.GetItemPrefab(pg.staff).GetComponent<ItemDrop>().m_itemData;
            // ForWeapon with false gives the primary spell and with true the secondary; the page's
            // spell must be one of the two.
            Assert.Contains(spell, new[] { SpellBook.ForWeapon(staff, false), SpellBook.ForWeapon(staff, true) });
            var r = RecipeOf(pg.prefab);
            Assert.Equal((pg.station, pg.level), (r.m_craftingStation.m_name, r.m_minStationLevel));
        }
    }

    [Fact]
    public void Inscribe_AddsToTheBookUsesOnePageAndAFullBookDropsItsOldest()
    {
        var p = Start();
        // Tier 3 holds 2 spells, so a third inscription evicts the oldest one.
        var book = Game.Equip("MagicGrimoire3");
        Game.Run($"give {TidePage} 3", "give MagicPageRotBloom", "give MagicPageHivecall");
        int m = Game.Mark();
        Game.Run($"use {TidePage}", "use MagicPageRotBloom");
        // Inscribed order follows the order of use, and the custom data stores the same ids
        // comma-joined.
        Assert.Equal(new[] { Tide, "swamp_rotbloom" }, GrimoireBook.Inscribed(book));
        Assert.Equal("swamp_gravetide,swamp_rotbloom", book.m_customData[GrimoireBook.DataKey]);
        // Three Grave Tide pages were given and one was used, so 2 remain; the single Rot Bloom
        // page is gone.
        Assert.Equal(2, p.GetInventory().CountItems("$item_magicpagegravetide"));
        Assert.Equal(0, p.GetInventory().CountItems("$item_magicpagerotbloom"));
        Game.Run("use MagicPageHivecall");
        // Hivecall pushed out Grave Tide, the oldest entry, and Rot Bloom moved to the first slot.
        Assert.Equal(new[] { "swamp_rotbloom", "meadows_hivecall" }, GrimoireBook.Inscribed(book));
        string said = Game.Printed(m);
        Assert.Contains("Inscribed in your Grimoire: Grave Tide", said);
        Assert.Contains("Inscribed in your Grimoire: Hivecall (replaced Grave Tide)", said);
    }

    [Fact]
    public void Inscribe_WithoutBookOrAlreadyInscribed_KeepsThePage()
    {
        var p = Start();
        Game.Run($"give {TidePage} 2");
        int m = Game.Mark();
        Game.Run($"use {TidePage}");
        Assert.Contains("You need a Grimoire in your utility slot to inscribe this page.", Game.Printed(m));
        // Without a book the page is not consumed, so both pages remain.
        Assert.Equal(2, p.GetInventory().CountItems("$item_magicpagegravetide"));

        var book = Game.Equip("MagicGrimoire5");
        // The second use of a page that is already inscribed is refused and keeps its page, so
        // only one of the two is used.
        Game.Run($"use {TidePage}", $"use {TidePage}");
        Assert.Equal(new[] { Tide }, GrimoireBook.Inscribed(book));
        Assert.Equal(1, p.GetInventory().CountItems("$item_magicpagegravetide"));
    }

    [Fact]
    public void DirectCast_ChecksInOrderThenPaysCoolsDownAndHits() => Direct(() =>
    {
        var p = Start();
        var book = Game.Equip("MagicGrimoire3");
        int m = Game.Mark();
        Game.Run("tap G");
        Assert.Contains("Nothing is inscribed in your Grimoire yet.", Game.Printed(m));
        Game.Run($"give {TidePage}", $"use {TidePage}");
        m = Game.Mark();
        Game.Run("tap G");
        Assert.Contains("Hold a wand or staff from this mod to cast from the Grimoire.", Game.Printed(m));

        Game.Equip(Staff);
        Game.Run("tap Mouse0");
        // A staff attack is in progress, so the G tap below must do nothing silently: eitr stays
        // the same, no cooldown starts and no message is shown.
        Assert.True(p.InAttack());
        float e = p.GetEitr();
        m = Game.Mark();
        Game.Run("tap G");
        Assert.Equal(e, p.GetEitr());
        Assert.Equal(0f, GrimoireBook.CooldownLeft(SpellBook.Get(Tide)));
        Assert.DoesNotContain("[Message", Game.Printed(m));
        // Lets the staff attack finish before the place-mode check.
        Game.Wait(3f);
        p.AddEitr(200f);
        p.SetPlaceMode(true);
        m = Game.Mark();
        Game.Run("tap G");
        p.SetPlaceMode(false);
        Assert.DoesNotContain("[Message", Game.Printed(m));
        Assert.Equal(0f, GrimoireBook.CooldownLeft(SpellBook.Get(Tide)));

        // Leaves 20 eitr, below the 26 that Grave Tide costs.
        p.UseEitr(p.GetEitr() - 20f);
        m = Game.Mark();
        Game.Run("tap G");
        Assert.Contains("Not enough eitr", Game.Printed(m));
        Assert.Equal(0f, GrimoireBook.CooldownLeft(SpellBook.Get(Tide)));

        p.AddEitr(200f);
        var foe = Game.Spawn("Greydwarf", 4);
        float hit = TideHit(p);
        Game.Run("tap G");
        Assert.Equal(200f - TideCost, p.GetEitr(), 2);
        // The lower bound of 7.9 allows for the frames that run after the cast of an 8 s cooldown.
        Assert.InRange(GrimoireBook.CooldownLeft(SpellBook.Get(Tide)), 7.9f, 8.001f);
        Game.Wait(0.5f);
        // The test expects the Greydwarf to start at 40 health and lose exactly the TideHit
        // computed before the tap.
        Assert.Equal(40f - hit, foe.GetHealth(), 2);
        Assert.True(foe.GetSEMan().HaveStatusEffect("SE_MagicSoaked"));

        // Drains all eitr while the cooldown is still running, so both checks would fail. Seeing
        // only "Not ready yet" shows the cooldown is checked before eitr.
        p.UseEitr(200f);
        m = Game.Mark();
        Game.Run("tap G");
        Assert.Contains("Not ready yet", Game.Printed(m));
        Assert.DoesNotContain("Not enough eitr", Game.Printed(m));
    });

    [Fact]
    public void Wheel_HoldOpensItSteersWithTheMouseAndReleaseSelects() => Direct(() =>
    {
        var p = Start();
        var book = Book("MagicGrimoire3", TidePage, "MagicPageRotBloom");
        Vector3 look = p.GetLookDir();
        // Holding G for 0.3 s opens the wheel instead of casting.
        Game.Run("key G down", "wait 0.3", "hud");
        Assert.True(GrimoireHud.WheelOpen);
        Assert.Contains("Choose a spell", GUI.Drawn.Select(d => d.text));
        // While the wheel is open, weapon attacks are refused.
        Assert.False(p.StartAttack(null, false));
        int m = Game.Mark();
        // Mouse movement steers the wheel, not the camera, so the look direction must not change.
        Game.Run("look 0 40");
        Assert.Equal(look, p.GetLookDir());
        Game.Run("key G up", "wait 0.1");
        Assert.False(GrimoireHud.WheelOpen);
        // The steer picked slot 1 (Rot Bloom), and releasing G selected it without casting, so Rot
        // Bloom has no cooldown.
        Assert.Equal(1, GrimoireBook.SelectedSlot(book));
        Assert.Contains("Grimoire spell: Rot Bloom", Game.Printed(m));
        Assert.Equal(0f, GrimoireBook.CooldownLeft(SpellBook.Get("swamp_rotbloom")));
    });

    [Fact]
    public void Cooldowns_PerSpellSharedByEveryBook() => Direct(() =>
    {
        var p = Start();
        Book("MagicGrimoire3", TidePage, "MagicPageRotBloom");
        Game.Run("tap G");
        Assert.InRange(GrimoireBook.CooldownLeft(SpellBook.Get(Tide)), 7.9f, 8.001f);
        Assert.Equal(0f, GrimoireBook.CooldownLeft(SpellBook.Get("swamp_rotbloom")));

        Game.Run("unequip MagicGrimoire3");
        Book("MagicGrimoire1", TidePage);
        float e = p.GetEitr();
        int m = Game.Mark();
        Game.Run("tap G");
        Assert.Contains("Not ready yet", Game.Printed(m));
        // The refused cast spent no eitr.
        Assert.Equal(e, p.GetEitr());
        // After the full 8 s the spell casts again and starts a new 8 s cooldown.
        Game.Wait(8f);
        Game.Run("tap G");
        Assert.InRange(GrimoireBook.CooldownLeft(SpellBook.Get(Tide)), 7.9f, 8.001f);
    });

    [Fact]
    public void MistwovenGrimoire_CooldownsTwentyPercentShorter() => Direct(() =>
    {
        Start();
        Book("MagicGrimoire6", TidePage);
        Game.Run("tap G");
        // Tier 6 shortens the 8 s cooldown by 20%: 8 × 0.8 = 6.4, checked within 6.35 to 6.41.
        Assert.InRange(GrimoireBook.CooldownLeft(SpellBook.Get(Tide)), 6.35f, 6.41f);
    });

    [Fact]
    public void BarkboundFolio_AfterTenQuietSecondsTheNextSpellIsFree() => Direct(() =>
    {
        var p = Start();
        Book("MagicGrimoire2", TidePage);
        // Ten seconds without casting or damage arms the free spell of tier 2.
        Game.Wait(10f);
        int m = Game.Mark();
        Game.Run("tap G");
        Assert.Equal(200f, p.GetEitr());
        Assert.Contains("Barkbound Folio: that spell cost no eitr", Game.Printed(m));

        // Clearing the cooldown allows an immediate second cast. That cast pays the full 26,
        // because the free cast is used up.
        ClearCooldowns();
        Game.Run("tap G");
        Assert.Equal(200f - TideCost, p.GetEitr(), 2);

        Game.Wait(10f);
        float e = p.GetEitr();
        // The staff's own primary attack after another quiet 10 s is also free, so eitr must not
        // fall below its value before the click.
        Game.Run("key Mouse0 down", "wait 0.1", "key Mouse0 up");
        Assert.True(p.InAttack());
        Assert.True(p.GetEitr() >= e);
        // Lets the attack finish so it does not carry into the next test.
        Game.Wait(1f);
    });

    [Fact]
    public void FreeCast_DamageDealtOrTakenRestartsTheQuietWindow() => Direct(() =>
    {
        var p = Start();
        Book("MagicGrimoire2", TidePage);
        Game.Wait(10f);
        var hit = new HitData();
        hit.m_damage.m_blunt = 1f;
        // Taking damage 10 s in restarts the quiet window, so a cast 5 s later is 15 s after the
        // start but only 5 s after the hit, and it pays.
        p.Damage(hit);
        Game.Wait(5f);
        Game.Run("tap G");
        // Compared to whole units to allow for eitr regenerating during the waits.
        Assert.Equal(200f - TideCost, p.GetEitr(), 0);

        ClearCooldowns();
        Game.Wait(10f);
        // The boar is spawned 30 m away. Damage the player deals to it, with the player set as
        // attacker, also restarts the window, so the cast 1 s later pays.
        var boar = Game.Spawn("Boar", 30);
        var dealt = new HitData();
        dealt.m_damage.m_blunt = 1f;
        dealt.SetAttacker(p);
        boar.Damage(dealt);
        Game.Wait(1f);
        float e = p.GetEitr();
        Game.Run("tap G");
        Assert.Equal(e - TideCost, p.GetEitr(), 0);
    });

    [Fact]
    public void BonewritCodex_ASpellKillHealsSixPlusTwoPercent() => Direct(() =>
    {
        var p = Start();
        Book("MagicGrimoire3", TidePage);
        // The heal is measured from 10 health.
        p.SetHealth(10f);
        var neck = Game.Spawn("Neck", 4);
        Game.Run("tap G", "wait 0.6");
        // A destroyed Unity object compares equal to null, so a Neck that was removed at death
        // also passes.
        Assert.True(neck == null || neck.IsDead());
        // With max health 100 the heal would be 6 + 2 = 8, giving 18.
        Assert.Equal(10f + 6f + 0.02f * p.GetMaxHealth(), p.GetHealth(), 2);
    });

    [Fact]
    public void KillHeal_OnlyForADeathWithinOneAndAHalfSecondsOfTheSpellHit() => Direct(() =>
    {
        var p = Start();
        Book("MagicGrimoire3", TidePage);
        p.SetHealth(10f);
        var late = Game.Spawn("Greydwarf", 4);
        // The wave lands within the 0.5 s wait. The late kill comes 0.5 + 1.6 = 2.1 s after the
        // tap, outside the 1.5 s window, so health stays at 10.
        Game.Run("tap G", "wait 0.5");
        Assert.False(late.IsDead());
        Game.Wait(1.6f);
        Kill(late);
        Game.Wait(0.1f);
        Assert.Equal(10f, p.GetHealth(), 2);

        ClearCooldowns();
        var soon = Game.Spawn("Greydwarf", 4);
        Game.Run("tap G", "wait 0.5");
        // This kill comes 0.5 s after the tap, inside the window, so the heal applies.
        Kill(soon);
        Game.Wait(0.1f);
        Assert.Equal(10f + 6f + 0.02f * p.GetMaxHealth(), p.GetHealth(), 2);
    });

    /// <summary>
    /// Deals 1000 blunt with no attacker set, so only the earlier spell hit can credit the player
    /// with the kill.
    /// </summary>
    private static void Kill(Character c)
    {
        var h = new HitData();
        h.m_damage.m_blunt = 1000f;
        c.Damage(h);
    }

    [Fact]
    public void FrostclaspTome_CastingDoesNotSlow() => Direct(() =>
    {
        var p = Start();
        // Reads Humanoid's private current attack to get its speed factors.
        var attack = typeof(Humanoid).GetField("m_currentAttack", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Tier 1 with no pages: only the staff matters here, and its attack slows the wearer, so
        // the factor is below 1.
        Book("MagicGrimoire1");
        Assert.True(p.StartAttack(null, false));
        Assert.True(((Attack)attack.GetValue(p)).m_speedFactor < 1f);
        Game.Wait(1f);
        Game.Run("unequip MagicGrimoire1");
        Game.Equip("MagicGrimoire4");
        Assert.True(p.StartAttack(null, false));
        var a = (Attack)attack.GetValue(p);
        // With tier 4 equipped, both movement and rotation speed factors stay at 1.
        Assert.Equal((1f, 1f), (a.m_speedFactor, a.m_speedFactorRotation));
        Game.Wait(1f);
    });

    [Fact]
    public void SunscribedLedger_FirstHitReturnsTheListedEitrOncePerCast() => Direct(() =>
    {
        var p = Start();
        // A chance of 1 makes the refund certain. The finally block restores 0.2.
        Game.Run("config Grimoire.Tier5 RefundChance 1");
        try
        {
            Book("MagicGrimoire5", TidePage);
            // Two boars are spawned, so the wave hits more than once. Only the first hit may
            // refund.
            Game.Run("spawn Boar 2 4");
            p.UseEitr(100f);
            int m = Game.Mark();
            Game.Run("tap G", "wait 0.6");
            // Started from 100, paid 26 and got 26 back once, so the test expects exactly 100 and
            // a single refund message.
            Assert.Equal(100f, p.GetEitr(), 2);
            Assert.Single(Regex.Matches(Game.Printed(m), "Sunscribed Ledger: eitr returned"));
        }
        finally { Game.Run("config Grimoire.Tier5 RefundChance 0.2"); }
    });

    [Fact]
    public void Refund_ChanceZero_ReturnsNothing() => Direct(() =>
    {
        var p = Start();
        // With chance 0 the full 26 is paid and no refund message appears.
        Game.Run("config Grimoire.Tier5 RefundChance 0");
        try
        {
            Book("MagicGrimoire5", TidePage);
            Game.Spawn("Boar", 4);
            int m = Game.Mark();
            Game.Run("tap G", "wait 0.6");
            Assert.Equal(200f - TideCost, p.GetEitr(), 2);
            Assert.DoesNotContain("eitr returned", Game.Printed(m));
        }
        finally { Game.Run("config Grimoire.Tier5 RefundChance 0.2"); }
    });
}
