/*
 * Checks the Peakhowl set's Pack Howl, the Runelantern staff's Mistwalk charge and the Cycle
 * scheme casting a grimoire spell. Kills go through Combat.Hit with the player as attacker so the
 * mod can credit the player. Blow lands one such kill from its own Update, after the plugin's
 * update has run. MoveFactor calls Humanoid's private movement speed factor to see the slow while
 * charging. Config and key state changed by a test are restored in finally blocks.
 */
using System.Linq;
using System.Reflection;
using TelneNia.Biomes.Mistlands;
using TelneNia.Controls;
using TelneNia.Grimoire;
using TelneNia.Spells;
using UnityEngine;
using Xunit;

namespace Tests;

public class HoldsAndHowlTests
{
    /// <summary>
    /// The status effect is matched by its object name.
    /// </summary>
    private const string Howl = "SE_MagicPackHowl";

    /// <summary>
    /// Deals 1000 damage with the player as attacker and the ElementalMagic skill, which is enough
    /// to kill the creatures spawned here.
    /// </summary>
    private static void Kill(Player p, Character c) =>
        Combat.Hit(p, c, new HitData.DamageTypes { m_damage = 1000f }, c.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.ElementalMagic);

    /// <summary>Lands the killing blow in its own update, after the plugin's, as a spell or weapon does.</summary>
    private class Blow : MonoBehaviour
    {
        public Player By;
        public Character On;
        /// <summary>
        /// On is cleared after the first update, so exactly one blow lands, and a null target is
        /// skipped.
        /// </summary>
        private void Update() { if (On != null) Kill(By, On); On = null; }
    }

    /// <summary>
    /// Invokes Humanoid's private GetAttackSpeedFactorMovement. The tests expect 0.5 from it while
    /// Mistwalk charges.
    /// </summary>
    private static float MoveFactor(Player p) => (float)typeof(Humanoid)
        .GetMethod("GetAttackSpeedFactorMovement", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(p, null);

    [Fact]
    public void PackHowl_KillHowlsForTheWearerAndNearbyPlayersThenCoolsDown()
    {
        var p = Game.Fresh();
        var set = new[] { "MagicPeakhowlHood", "MagicPeakhowlTunic", "MagicPeakhowlLeggings" };
        foreach (var piece in set) Game.Equip(piece);
        var near = (Player)Game.Spawn("Player", 5f);
        var far = (Player)Game.Spawn("Player", 12f);
        var troll = Game.Spawn("Troll", 20f);
        // The troll is hit by the player, then set to 0 health 1.7 s later with no blow from the
        // player. No howl is expected from that death.
        Combat.Hit(p, troll, new HitData.DamageTypes { m_damage = 10f }, troll.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.ElementalMagic);
        Game.Wait(1.7f);
        troll.SetHealth(0f);
        Game.S.Frames(3);
        Assert.False(SpellTests.Has(p, Howl));

        var neck = Game.Spawn("Neck", 3f);
        // A kill dealt directly by the player howls: 8 s duration, +0.15 speed, also given to the
        // player 5 m away but not to the one 12 m away.
        Kill(p, neck);
        Game.S.Frames(3);
        var se = p.GetSEMan().GetStatusEffects().Single(e => e.name == Howl);
        Assert.Equal(8f, se.m_ttl);
        Assert.Equal(0.15f, ((SE_Stats)se).m_speedModifier, 3);
        Assert.True(SpellTests.Has(near, Howl));
        Assert.False(SpellTests.Has(far, Howl));

        p.GetSEMan().RemoveAllStatusEffects();
        Game.Wait(0.5f);
        // A second kill 0.5 s after the first does not howl, because the howl is still cooling
        // down even though the effect was removed.
        Kill(p, Game.Spawn("Neck", 3f));
        Game.S.Frames(3);
        Assert.False(SpellTests.Has(p, Howl));

        // A creature far above 60 health, felled by one blow that lands inside a frame (so it is
        // gone before the next update sees it dead), howls too.
        p = Game.Fresh();
        foreach (var piece in set) Game.Equip(piece);
        // Waits out the howl cooldown before the troll kill.
        Game.Wait(10f);
        var blow = new GameObject("te_blow").AddComponent<Blow>();
        (blow.By, blow.On) = (p, Game.Spawn("Troll", 3f));
        Game.S.Frames(3);
        Object.Destroy(blow.gameObject);
        Assert.True(SpellTests.Has(p, Howl));
    }

    [Fact]
    public void Mistwalk_HoldChargesSlowedBlocksAttacksAndReleaseDashesFarther()
    {
        var p = Game.Fresh();
        Game.Wait(0.7f);
        var w = Game.Equip("MagicRunelanternStaff");
        float cost = SpellBook.ForWeapon(w, true).Eitr;
        Game.Run("key Mouse2 down");
        Game.S.Frames(2);
        float t0 = Time.time;
        Assert.True(MistwalkCharge.Charging);
        // Starting the charge spends no eitr; the cost is paid on release.
        Assert.Equal(200f, p.GetEitr(), 2);
        Assert.Equal(0.5f, MoveFactor(p), 3);
        Assert.NotNull(GameObject.Find("MagicMistwalkMarker"));
        // A left click during the charge is ignored and the charge continues.
        Game.Run("tap Mouse0");
        Assert.False(p.InAttack());
        Assert.True(MistwalkCharge.Charging);
        Game.Wait(0.7f);
        Game.Run("key Mouse2 up");
        float held = Time.time - t0;
        Game.S.Frames(2);
        Assert.False(MistwalkCharge.Charging);
        Assert.Null(GameObject.Find("MagicMistwalkMarker"));
        // The cost paid on release equals the staff's secondary spell cost, checked to 1 decimal.
        Assert.Equal(cost, 200f - p.GetEitr(), 1);
        Game.Wait(2f);
        // The dash length grows with hold time: holding 0.7 s gives 10 + 30 × 0.7 / 1.5 = 24 m.
        // The player faces +z after Fresh, so z measures the dash, with 4.5 m of slack.
        float d = 10f + 30f * held / 1.5f;
        Assert.InRange(p.transform.position.z, d, d + 4.5f);

        p = Game.Fresh();
        Game.Wait(0.7f);
        Game.Equip("MagicRunelanternStaff");
        // Mouse3 also charges. Held 2 s, past 1.5 s, the assertion expects 40 to 44.5 m rather
        // than 50, so the distance stops growing at 40.
        Game.Run("key Mouse3 down");
        Game.Wait(2f);
        Assert.True(MistwalkCharge.Charging);
        Game.Run("key Mouse3 up");
        Game.Wait(2f);
        Assert.False(MistwalkCharge.Charging);
        Assert.InRange(p.transform.position.z, 40f, 44.5f);
    }

    [Fact]
    public void CycleStepsOntoAnInscribedSpellAndLeftClickCastsItFromTheBook()
    {
        var p = Game.Fresh();
        Game.Equip("MagicGrimoire1");
        Game.Run("give MagicPageHivecall", "use MagicPageHivecall");
        var w = Game.Equip("MagicBogtideStaff");
        Spell hive = SpellBook.Get("meadows_hivecall");
        // With one page inscribed, Cycle offers three options in this order: primary, secondary,
        // grimoire.
        var opts = CycleCast.Options(p, out _);
        Assert.Equal(new[] { CycleCast.Kind.Primary, CycleCast.Kind.Secondary, CycleCast.Kind.Grimoire }, opts.Select(o => o.Kind));
        Assert.Same(hive, opts[2].Spell);
        try
        {
            // Waits out any Hivecall cooldown left over, plus time for the staff to be ready.
            Game.Wait(GrimoireBook.CooldownLeft(hive) + 0.7f);
            // Two G taps step from option 0 to option 2, the grimoire spell.
            Game.Run("tap G", "tap G");
            Assert.Equal(2, CycleCast.Active(CycleCast.Options(p, out _), w));
            float e0 = p.GetEitr();
            Game.Run("tap Mouse0");
            Game.S.Frames(2);
            // The left click paid Hivecall's cost from the book, not the staff primary's different
            // cost, and started no weapon attack.
            Assert.Equal(hive.Eitr, e0 - p.GetEitr(), 2);
            Assert.NotEqual(SpellBook.ForWeapon(w, false).Eitr, hive.Eitr);
            Assert.False(p.InAttack());
            Assert.InRange(GrimoireBook.CooldownLeft(hive), hive.GrimoireCooldown - 0.2f, hive.GrimoireCooldown);
            Game.Wait(0.4f);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<TelneNia.Biomes.Meadows.HiveBomb>());
            int m = Game.Mark();
            e0 = p.GetEitr();
            // A second click during the cooldown is refused and spends nothing.
            Game.Run("tap Mouse0");
            Assert.Contains("Not ready yet", Game.Printed(m));
            Assert.True(p.GetEitr() >= e0);
        }
        finally
        {
            // Taps G at most three times until the first option is active again, so later tests
            // start on the staff's primary.
            for (int i = 0; i < 3 && CycleCast.Active(CycleCast.Options(p, out _), w) != 0; i++) Game.Run("tap G");
        }
    }

    [Fact]
    public void Mistwalk_NoChargeWithoutEitrOrWhenTurnedOffAndASwitchedWeaponDropsIt()
    {
        var p = Game.Fresh();
        Game.Wait(0.7f);
        Game.Equip("MagicRunelanternStaff");
        // Leaves 15 eitr. Pressing the key then neither charges nor spends anything.
        p.UseEitr(185f);
        Game.Run("key Mouse2 down");
        Game.S.Frames(2);
        Assert.False(MistwalkCharge.Charging);
        Assert.True(p.GetEitr() >= 15f);
        Game.Run("key Mouse2 up");
        p.AddEitr(200f);
        Game.Wait(0.7f);
        Game.Run("key Mouse2 down");
        Game.S.Frames(2);
        Assert.True(MistwalkCharge.Charging);
        // Unequipping the staff mid-charge drops it: the marker is gone and no eitr is paid.
        Game.Run("unequip MagicRunelanternStaff");
        Game.S.Frames(2);
        Assert.False(MistwalkCharge.Charging);
        Assert.Null(GameObject.Find("MagicMistwalkMarker"));
        Assert.Equal(200f, p.GetEitr(), 1);
        try
        {
            // With hold-to-charge off, equipping the staff while Mouse2 is still down casts at
            // once for 30 eitr instead of charging.
            Game.Run("config Mistlands.RunelanternStaff MistwalkHoldToCharge false", "equip MagicRunelanternStaff");
            Game.S.Frames(2);
            Assert.False(MistwalkCharge.Charging);
            Assert.Equal(30f, 200f - p.GetEitr(), 1);
        }
        finally { Game.Run("key Mouse2 up", "config Mistlands.RunelanternStaff MistwalkHoldToCharge true"); Game.Wait(0.7f); }
    }
}
