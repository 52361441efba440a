/*
 * Drives the game through the Game helpers to check what worn armour sets do and how spells are
 * picked and cast from the keyboard and mouse. Most tests start from Game.Fresh, equip or spawn
 * things, let time pass with Game.Wait or a few frames, and then read health, eitr, status
 * effects, AI targets or printed text. Several tests change shared state (the control scheme, held
 * keys, static cost and hit hooks) and undo it in a finally block. The SpellBook, SpellCost,
 * Combat and Keys tests call those APIs directly to pin down their edge cases.
 */
using System.Linq;
using BepInEx.Configuration;
using TelneNia.Controls;
using TelneNia.Spells;
using UnityEngine;
using Xunit;

namespace Tests;

public class SetsAndControlsTests
{
    /// <summary>
    /// Puts on the three pieces of a set; the chest suffix varies (Tunic or Robe). Two frames then
    /// run before any effect is checked.
    /// </summary>
    private static void Wear(string set, string chest)
    {
        foreach (var piece in new[] { set + "Hood", set + chest, set + "Leggings" }) Game.Equip(piece);
        Game.S.Frames(2);
    }

    [Theory]
    [InlineData("MagicHerdward", "Hood", "Tunic", "SE_MagicHerdward")]
    [InlineData("MagicBarrowgrove", "Hood", "Tunic", "SE_MagicBarrowgrove")]
    [InlineData("MagicMirebound", "Hood", "Tunic", "SE_MagicMirebound")]
    [InlineData("MagicPeakhowl", "Hood", "Tunic", "SE_MagicPeakhowl")]
    [InlineData("MagicSunscorched", "Hood", "Robe", "SE_MagicSunsworn")]
    [InlineData("MagicMistseer", "Cowl", "Robe", "SE_MagicClearSight")]
    public void FullSetGivesItsEffect(string set, string hood, string chest, string se)
    {
        // With two pieces worn the effect must be absent. The third piece adds it, and taking that
        // piece off removes it again; two frames run before each check.
        var p = Game.Fresh();
        Game.Run($"give {set}{hood}", $"equip {set}{hood}", $"give {set}{chest}", $"equip {set}{chest}");
        Game.S.Frames(2);
        Assert.False(SpellTests.Has(p, se));
        Game.Equip(set + "Leggings");
        Game.S.Frames(2);
        Assert.True(SpellTests.Has(p, se));
        Game.Run($"unequip {set}Leggings");
        Game.S.Frames(2);
        Assert.False(SpellTests.Has(p, se));
    }

    [Fact]
    public void GentleWilds_AnimalsIgnoreTheArmedWearerBeyondSixMetresUnlessHurt()
    {
        var p = Game.Fresh();
        // Holding the Club is what makes the wearer count as armed, so the first check shows that
        // a deer at 10 m targets the player without the set.
        Game.Equip("Club");
        var far = Game.Spawn("Deer", 10f);
        Game.Wait(1f);
        Assert.Same(p, far.GetBaseAI().GetTargetCreature());
        Wear("MagicHerdward", "Tunic");
        var near = Game.Spawn("Deer", 4f);
        Game.Wait(1f);
        // Once the set is worn, the deer at 10 m, beyond six metres, drops its target, while the
        // one at 4 m still targets the player.
        Assert.Null(far.GetBaseAI().GetTargetCreature());
        Assert.Same(p, near.GetBaseAI().GetTargetCreature());
        // A 1-point blunt hit from the player on the far deer must make it target the player again
        // despite the set.
        var hit = new HitData();
        hit.m_damage.m_blunt = 1f;
        hit.SetAttacker(p);
        far.Damage(hit);
        Game.Wait(1f);
        Assert.Same(p, far.GetBaseAI().GetTargetCreature());
    }

    /// <summary>A pest next to the player strikes it for six seconds, with and without the set worn.</summary>
    [Theory]
    [InlineData("MagicSunscorchedHood", "MagicSunscorchedRobe", "MagicSunscorchedLeggings", "Deathsquito", 0.5f)]
    [InlineData("MagicMistseerCowl", "MagicMistseerRobe", "MagicMistseerLeggings", "Seeker", 0.7f)]
    public void SetCutsThePestsHits(string hood, string chest, string legs, string pest, float share)
    {
        // Each run starts from a fresh player and stands the pest 1.5 m away for 6 seconds, then
        // returns the health lost. With bare 20 lost, the Sunscorched set must lose 10 and the
        // Mistseer set 14.
        float Lost(bool worn)
        {
            var p = Game.Fresh();
            if (worn) foreach (var piece in new[] { hood, chest, legs }) Game.Equip(piece);
            Game.Spawn(pest, 1.5f);
            Game.Wait(6f);
            return p.GetMaxHealth() - p.GetHealth();
        }
        float bare = Lost(false);
        // A bare run must lose health, otherwise the comparison below would pass as 0 equals 0.
        Assert.True(bare > 0f);
        Assert.Equal(bare * share, Lost(true), 2);
    }

    [Fact]
    public void ClearSight_TheSeekerQueensHitsAreNotCut()
    {
        var p = Game.Fresh();
        foreach (var piece in new[] { "MagicMistseerCowl", "MagicMistseerRobe", "MagicMistseerLeggings" }) Game.Equip(piece);
        var queen = Game.Spawn("SeekerQueen", 30f);
        var hit = new HitData();
        hit.m_damage.m_pierce = 10f;
        hit.SetAttacker(queen);
        p.Damage(hit);
        // The full 10 pierce lands, so Clear Sight leaves the Seeker Queen's hits uncut, unlike
        // the Seeker's in the test above.
        Assert.Equal(p.GetMaxHealth() - 10f, p.GetHealth(), 2);
    }

    [Fact]
    public void BogBlooded_BloodSpellHitsHealAShareCapped()
    {
        var p = Game.Fresh();
        Wear("MagicMirebound", "Tunic");
        var troll = Game.Spawn("Troll", 30f);
        // Starting at 5 health leaves room for healing. A 20-damage blood hit heals 15%, which is
        // 3, giving 8.
        p.SetHealth(5f);
        Combat.Hit(p, troll, new HitData.DamageTypes { m_blunt = 20f }, troll.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.BloodMagic);
        Assert.Equal(5f + 20f * 0.15f, p.GetHealth(), 2);
        // An elemental hit heals nothing, so health stays at 8.
        Combat.Hit(p, troll, new HitData.DamageTypes { m_blunt = 20f }, troll.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.ElementalMagic);
        Assert.Equal(8f, p.GetHealth(), 2);
        // A 200-damage blood hit would give 30 at 15%, but only 12 is healed, which shows the cap.
        Combat.Hit(p, troll, new HitData.DamageTypes { m_blunt = 200f }, troll.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.BloodMagic);
        Assert.Equal(8f + 12f, p.GetHealth(), 2);
    }

    [Fact]
    public void BogBlooded_WetDoesNotLowerTheWearersEitrRegen()
    {
        var p = Game.Fresh();
        int wet = "Wet".GetStableHashCode();
        // Clears Wet, adds it if asked, spends 100 eitr, waits 1.1 s, then measures the eitr
        // gained over the next second.
        float Regen(bool isWet)
        {
            p.GetSEMan().RemoveStatusEffect(wet);
            if (isWet) p.GetSEMan().AddStatusEffect(wet, true);
            p.UseEitr(100f);
            Game.Wait(1.1f);
            float e = p.GetEitr();
            Game.Wait(1f);
            return p.GetEitr() - e;
        }
        float dry = Regen(false);
        // Without the set, being Wet cuts regen to 85%.
        Assert.Equal(dry * 0.85f, Regen(true), 2);
        Wear("MagicMirebound", "Tunic");
        dry = Regen(false);
        // Dry regen above 2 makes the equality below mean something, since two zero rates would
        // also match.
        Assert.True(dry > 2f);
        Assert.Equal(dry, Regen(true), 2);
    }

    [Fact]
    public void CycleKeyStepsToTheSecondaryAndLeftClickCastsIt()
    {
        var p = Game.Fresh();
        // The Cycle scheme must be the default here; the Direct scheme test restores it
        // afterwards.
        Assert.Equal("Cycle", TelneNia.MagicPlugin.Scheme.Value.ToString());
        var w = Game.Equip("MagicStagcrownStaff");
        var opts = CycleCast.Options(p, out _);
        // The staff offers two options, primary then secondary, and the indexes checked below
        // follow that order.
        Assert.Equal(new[] { CycleCast.Kind.Primary, CycleCast.Kind.Secondary }, opts.Select(o => o.Kind));
        Game.Run("tap G");
        // Tapping G moves the active option from 0 to 1.
        Assert.Equal(1, CycleCast.Active(CycleCast.Options(p, out _), w));
        float e0 = p.GetEitr();
        Game.Run("tap Mouse0");
        Game.S.Frames(2);
        // Left click now pays the secondary's cost, and after 0.7 s exactly one hive bomb exists
        // with no leap effect on the player.
        Assert.Equal(SpellBook.ForWeapon(w, true).Eitr, e0 - p.GetEitr(), 2);
        Game.Wait(0.7f);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<TelneNia.Biomes.Meadows.HiveBomb>());
        Assert.False(SpellTests.Has(p, "SE_MagicHartsLeap"));
        Game.Run("tap G");
        // A second tap of G wraps back to the primary, and the next left click starts the leap.
        Assert.Equal(0, CycleCast.Active(CycleCast.Options(p, out _), w));
        Game.Run("tap Mouse0", "wait 0.4");
        Assert.True(SpellTests.Has(p, "SE_MagicHartsLeap"));
        Game.Wait(3f);
        Game.Equip("MagicDawnfeatherWand");
        // Game.Mark records a position in the printed output, and Printed returns only what came
        // after it, so older messages cannot satisfy the check.
        int m = Game.Mark();
        Game.Run("tap G");
        // The Dawnfeather wand has a single spell, so cycling only prints this notice.
        Assert.Contains("This weapon has one spell", Game.Printed(m));
    }

    [Fact]
    public void DirectScheme_SecondaryCastKeyAndGrimoireKeyWithoutABook()
    {
        var p = Game.Fresh();
        try
        {
            // In the Direct scheme, Mouse3 casts the secondary directly and G is the grimoire key.
            Game.Run("config Controls Scheme Direct");
            var w = Game.Equip("MagicBogtideStaff");
            float e0 = p.GetEitr();
            Game.Run("tap Mouse3");
            Game.S.Frames(2);
            Assert.Equal(SpellBook.ForWeapon(w, true).Eitr, e0 - p.GetEitr(), 2);
            int m = Game.Mark();
            Game.Run("tap G");
            // With no Grimoire worn, G prints this notice instead of casting.
            Assert.Contains("Wear a Grimoire to cast inscribed spells.", Game.Printed(m));
        }
        finally { Game.Run("config Controls Scheme Cycle"); Game.Wait(0.7f); }
    }

    [Fact]
    public void SpellBook_NullAndUnknownAreSafe()
    {
        _ = Game.Fresh();
        // Null and unknown ids give null, and null items are neither wands nor magic weapons.
        Assert.Null(SpellBook.Get(null));
        Assert.Null(SpellBook.Get("nope"));
        Assert.False(SpellBook.IsWand(null));
        Assert.False(SpellBook.IsMagicWeapon(null));
        Assert.Null(SpellBook.ForWeapon(null, false));
        var staff = Game.Equip("MagicBogtideStaff");
        var wand = Game.Equip("MagicLeechfangWand");
        Assert.False(SpellBook.IsWand(staff));
        Assert.True(SpellBook.IsMagicWeapon(staff));
        Assert.True(SpellBook.IsWand(wand));
        Assert.Equal("swamp_rotbloom", SpellBook.ForWeapon(staff, true).Id);
        // A wand has no secondary spell, while the staff's secondary is found.
        Assert.Null(SpellBook.ForWeapon(wand, true));
    }

    [Fact]
    public void SpellCost_ModifiersMultiplyAndNoPlayerPaysTheList()
    {
        var p = Game.Fresh();
        // The two modifiers run in turn on the same value: 100 × 0.5 × 0.9 = 45.
        SpellCost.Modifier half = (Player _, ref float k) => k *= 0.5f;
        SpellCost.Modifier tenth = (Player _, ref float k) => k *= 0.9f;
        SpellCost.Modify += half;
        SpellCost.Modify += tenth;
        try
        {
            Assert.Equal(45f, SpellCost.Apply(p, 100f), 3);
            // With no player, the list cost of 100 is returned unmodified.
            Assert.Equal(100f, SpellCost.Apply(null, 100f), 3);
        }
        finally { SpellCost.Modify -= half; SpellCost.Modify -= tenth; }
    }

    [Fact]
    public void Combat_FoesNearBestFoeAndHitEvents()
    {
        var p = Game.Fresh();
        var near = Game.Spawn("Troll", 5f);
        var far = Game.Spawn("Troll", 12f);
        // The far troll, 12 m out and shifted sideways, lies outside the 10 m radius. The tame
        // boar is inside it but is excluded for being tamed.
        far.transform.position += Vector3.right;
        var tame = Game.Spawn("Boar", 8f);
        tame.SetTamed(true);
        // The greyling is closest once shifted 3 m to the side. It wins when BestFoe is given no
        // direction, but with a forward aim the troll at 5 m wins.
        var side = Game.Spawn("Greyling", 2f);
        side.transform.position += Vector3.right * 3f;
        Vector3 eye = p.GetCenterPoint();
        var foes = Combat.FoesNear(p, p.transform.position, 10f);
        Assert.Contains(near, foes);
        Assert.Contains(side, foes);
        Assert.DoesNotContain(far, foes);
        Assert.DoesNotContain(tame, foes);
        // With a null source the player itself and the tame boar still don't count as foes.
        Assert.DoesNotContain(p, Combat.FoesNear(null, p.transform.position, 10f));
        Assert.DoesNotContain(tame, Combat.FoesNear(null, p.transform.position, 10f));
        Assert.Same(side, Combat.BestFoe(p, eye, 20f, null, 0f));
        Assert.Same(near, Combat.BestFoe(p, eye, 20f, Vector3.forward, 20f));
        // Passing near as the last argument leaves it out, so the far troll is picked.
        Assert.Same(far, Combat.BestFoe(p, eye, 20f, Vector3.forward, 20f, near));

        string order = "";
        // BeforeSpellHit runs first and can change the damage by ref: it doubles 10 blunt to 20.
        // OnSpellHit then sees 20, with the troll already below 600.
        Combat.HitModifier before = (Character c, Character t, ref HitData.DamageTypes d, Skills.SkillType s) => { order += "B"; d.m_blunt *= 2f; };
        System.Action<Character, Character, HitData.DamageTypes, Skills.SkillType> after = (c, t, d, s) => order += "A" + d.m_blunt + (t.GetHealth() < 600f ? "hurt" : "");
        Combat.BeforeSpellHit += before;
        Combat.OnSpellHit += after;
        try { Combat.Hit(p, near, new HitData.DamageTypes { m_blunt = 10f }, near.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.ElementalMagic); }
        finally { Combat.BeforeSpellHit -= before; Combat.OnSpellHit -= after; }
        Assert.Equal("BA20hurt", order);
        // The troll loses exactly the doubled 20, going from 600 to 580.
        Assert.Equal(580f, near.GetHealth(), 2);
    }

    [Fact]
    public void Keys_ModifiersCountOtherKeysDoNotBlockNoneIsNever()
    {
        _ = Game.Fresh();
        try
        {
            // A shortcut of G with LeftShift as its modifier.
            var k = new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift);
            Input.SetKey(KeyCode.G, true);
            Input.SetKey(KeyCode.W, true);
            // Without Shift the shortcut is not held; the extra W does not matter.
            Assert.False(Keys.Held(k));
            Input.SetKey(KeyCode.LeftShift, true);
            Assert.True(Keys.Held(k));
            // A plain G still counts as held while Shift and W are also down, so extra keys never
            // block a shortcut.
            Assert.True(Keys.Held(new KeyboardShortcut(KeyCode.G)));
            // An empty shortcut is never set, held or pressed.
            Assert.False(Keys.Set(KeyboardShortcut.Empty));
            Assert.False(Keys.Held(KeyboardShortcut.Empty));
            Assert.False(Keys.Down(KeyboardShortcut.Empty));
        }
        finally { Game.Fresh(); }
    }
}
