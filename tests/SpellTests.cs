/*
 * Casts each weapon's spells in the running game and checks damage, eitr cost, movement and status
 * effects against expected numbers scaled by the player's spell power. Hits logs every hit a
 * character receives through a Harmony prefix on Character.RPC_Damage; a test takes a Mark before
 * casting and reads only the later hits with On. Setup, Power and Cast give each spell test the
 * same start: a fresh player, a short wait, the weapon equipped, a foe spawned at a set distance,
 * then a mouse tap, two frames, and the eitr spent returned. Wait polls frame by frame until
 * something appears.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TelneNia.Spells;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Every hit a character takes, as Character.Damage hands it on (before resistances).</summary>
internal static class Hits
{
    /// <summary>
    /// The log is static and never cleared, so it keeps growing across tests; the marks are what
    /// separate one test's hits from another's.
    /// </summary>
    private static readonly List<(Character c, HitData h)> Log = new();

    /// <summary>
    /// The patch is applied at most once, on the first Mark while the log is still empty. The count
    /// returned is where the caller's hits begin.
    /// </summary>
    public static int Mark()
    {
        if (Log.Count == 0 && !Harmony.HasAnyPatches("tests.hits"))
            new Harmony("tests.hits").Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(Hits), nameof(Prefix)));
        return Log.Count;
    }

    /// <summary>
    /// Returns only the hits this character took after the mark, in arrival order.
    /// </summary>
    public static HitData[] On(Character c, int mark) => Log.Skip(mark).Where(e => e.c == c).Select(e => e.h).ToArray();

    public static void Is(HitData h, float blunt = 0f, float slash = 0f, float pierce = 0f, float push = 0f, float stagger = 0f)
    {
        // Compares blunt, slash, pierce, push force and stagger multiplier, each rounded to 3
        // decimals, so values from a power of 1.2345 match.
        var got = new[] { h.m_damage.m_blunt, h.m_damage.m_slash, h.m_damage.m_pierce, h.m_pushForce, h.m_staggerMultiplier };
        Assert.Equal(new[] { blunt, slash, pierce, push, stagger }.Select(v => System.Math.Round(v, 3)), got.Select(v => System.Math.Round(v, 3)));
    }

    /// <summary>
    /// The hit is cloned so that later changes the game makes to the same HitData do not alter the
    /// logged values.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit) { if (hit != null) Log.Add((__instance, hit.Clone())); }
}

public class SpellTests
{
    /// <summary>Spell power the mod gives the player for this weapon's spell now.</summary>
    internal static float Power(Player p, ItemDrop.ItemData w, bool secondary = false)
    {
        Spell s = SpellBook.ForWeapon(w, secondary);
        // With no spell, power falls back to the ElementalMagic skill and a damage factor of 1.
        // For example, a PowerFor of 1.2 and a factor of 0.5 give 0.6.
        return SpellBook.PowerFor(p, s?.Skill ?? Skills.SkillType.ElementalMagic, w) * (s != null ? Balance.DamageFactor(s.Id) : 1f);
    }

    internal static bool Has(Character c, string se) => c.GetSEMan().GetStatusEffects().Any(e => e.name == se);

    /// <summary>Casts by the player's way and returns the eitr paid.</summary>
    internal static float Cast(Player p, bool secondary = false)
    {
        float e0 = p.GetEitr();
        // Mouse2 casts the secondary, so this helper assumes the control scheme that binds it
        // there.
        Game.Run(secondary ? "tap Mouse2" : "tap Mouse0");
        Game.S.Frames(2);
        return e0 - p.GetEitr();
    }

    private static (Player p, ItemDrop.ItemData w, Character foe, float power) Setup(string weapon, string foe, float dist, bool secondary = false)
    {
        var p = Game.Fresh();
        // Waits 0.7 s after Game.Fresh before equipping, as the Direct scheme test also does after
        // switching schemes.
        Game.Wait(0.7f);
        var w = Game.Equip(weapon);
        var c = Game.Spawn(foe, dist);
        return (p, w, c, Power(p, w, secondary));
    }

    private static float Cost(ItemDrop.ItemData w, bool secondary = false) => SpellBook.ForWeapon(w, secondary).Eitr;

    [Fact]
    public void BrambleDart_SeedBurstsPushesStaggersAndBleeds()
    {
        var (p, w, troll, power) = Setup("MagicDawnfeatherWand", "Troll", 6f);
        int mark = Hits.Mark();
        Assert.Equal(5f, Cast(p), 2);
        Game.Wait(0.5f);
        float afterDart = troll.GetHealth();
        Assert.True(afterDart < 600f);
        Assert.False(Has(troll, "SE_MagicBleed"));
        Game.Wait(1.2f);
        // Power is read again here rather than reusing the value from Setup.
        power = Power(p, w);
        var burst = Hits.On(troll, mark).Single(h => h.m_damage.m_slash > 0f);
        // The seed burst is the one hit with slash: 6 slash and 4 pierce times power, plus push 5
        // and stagger 0.6.
        Hits.Is(burst, slash: 6f * power, pierce: 4f * power, push: 5f, stagger: 0.6f);
        Assert.True(Has(troll, "SE_MagicBleed"));
        Game.Wait(4f);
        Assert.False(Has(troll, "SE_MagicBleed"));
        // A tick each full second; the fourth would fall a frame after the 4 s run out, as in the game.
        Assert.Equal(new[] { 3f, 3f, 3f }, Hits.On(troll, mark).Where(h => h.m_hitType == HitData.HitType.Self).Select(h => h.m_damage.m_damage));
        // The total is the burst's 10 × power plus three bleed ticks of 3. With a power of 1, a
        // troll left at 590 after the dart ends at 571.
        Assert.Equal(afterDart - 10f * power - 9f, troll.GetHealth(), 2);
    }

    [Fact]
    public void HartsBound_LeapsAndLandsAShockwave()
    {
        var (p, w, troll, power) = Setup("MagicStagcrownStaff", "Troll", 25f);
        // The troll does not strike back at the landing player, so the health below shows the fall alone.
        troll.GetBaseAI().enabled = false;
        // Spawning the troll 25 m out puts it near the landing point.
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(0.4f);
        Assert.True(Has(p, "SE_MagicHartsLeap"));
        Assert.False(p.IsOnGround());
        Game.Wait(3f);
        // The player must land 20 to 27 m forward without losing health to the fall.
        Assert.InRange(p.transform.position.z, 20f, 27f);
        Assert.Equal(p.GetMaxHealth(), p.GetHealth());
        // The shockwave's 16 × power base may land with any multiplier from 1.1 to 3.
        Assert.InRange(troll.GetHealth(), 600f - 16f * power * 3f, 600f - 16f * power * 1.1f);
    }

    [Fact]
    public void Hivecall_StingsFoesNearTheLandedHive()
    {
        var (p, w, troll, power) = Setup("MagicStagcrownStaff", "Troll", 12f, true);
        Assert.Equal(Cost(w, true), Cast(p, true), 2);
        Game.Wait(3f);
        float perSting = 2f * power;
        float lost = 600f - troll.GetHealth();
        // At least two stings of 2 × power each, with 0.01 allowed for rounding.
        Assert.True(lost >= 2 * perSting - 0.01f, "lost " + lost);
    }

    [Fact]
    public void WispSeeker_HomesOnTheFoe()
    {
        var (p, w, troll, power) = Setup("MagicWispwoodWand", "Troll", 8f);
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(2f);
        // The wisp deals 22 plus three times 10, so 52 × power in all; with a power of 1 the troll
        // ends at 548.
        Assert.Equal(600f - (22f + 3f * 10f) * power, troll.GetHealth(), 1);
    }

    [Fact]
    public void AmberEntomb_EntombsAndTheNextBlowShattersItBossesAndPlayersAreSapBound()
    {
        var (p, w, troll, power) = Setup("MagicAmbersapStaff", "Troll", 10f);
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(1.5f);
        // The entomb hit itself deals 10 × power.
        Assert.Equal(600f - 10f * power, troll.GetHealth(), 1);
        Assert.True(Has(troll, "SE_MagicAmberEntomb"));
        int mark = Hits.Mark();
        for (int i = 0; i < 2; i++)
            Combat.Hit(p, troll, new HitData.DamageTypes { m_blunt = 5f }, troll.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.ElementalMagic);
        var blows = Hits.On(troll, mark);
        // The first blow adds 22 × power blunt and 8 × power pierce and breaks the amber, so the
        // second blow lands as a plain 5 blunt.
        Hits.Is(blows[0], blunt: 5f + 22f * power, pierce: 8f * power);
        Hits.Is(blows[1], blunt: 5f);
        Assert.False(Has(troll, "SE_MagicAmberEntomb"));
        // The total is 10 × power for the entomb, 10 for the two plain blows and 30 × power for
        // the shatter bonus.
        Assert.Equal(600f - 10f * power - 10f - 30f * power, troll.GetHealth(), 1);

        ZNetScene.instance.Destroy(troll.gameObject);
        var boss = Game.Spawn("Eikthyr", 10f);
        // The extra eitr pays for the second cast.
        p.AddEitr(100f);
        Cast(p);
        Game.Wait(1.5f);
        Assert.True(Has(boss, "SE_MagicAmberSlow"));
        Assert.False(Has(boss, "SE_MagicAmberEntomb"));
        // Another player gets the same slow instead of being entombed. The spell is applied to
        // them directly rather than cast.
        var other = Game.Spawn("Player", 30f);
        TelneNia.Biomes.BlackForest.AmberEntombSpell.Apply(p, other, power);
        Assert.True(Has(other, "SE_MagicAmberSlow"));
        Assert.False(Has(other, "SE_MagicAmberEntomb"));
    }

    [Fact]
    public void BarrowLantern_DrainsUndeadAndHealsTheCaster()
    {
        var (p, w, skel, power) = Setup("MagicAmbersapStaff", "Skeleton", 8f, true);
        var troll = Game.Spawn("Troll", 11f);
        p.SetHealth(5f);
        Assert.Equal(Cost(w, true), Cast(p, true), 2);
        Game.Wait(2.5f);
        // The skeleton must lose at least two pulses of 4 × power, starting from 40 health.
        Assert.True(skel.GetHealth() <= 40f - 2f * 4f * power + 0.01f);
        // The troll in range is not undead and takes nothing.
        Assert.Equal(600f, troll.GetHealth());
        // The caster, lowered to 5 health first, must heal at least 1.5 × power.
        Assert.True(p.GetHealth() >= 5f + 1.5f * power - 0.01f);
    }

    [Fact]
    public void SiphonTether_DrainsWhileHeldAndEndsOnRelease()
    {
        var (p, w, troll, power) = Setup("MagicLeechfangWand", "Troll", 6f);
        p.SetHealth(5f);
        Game.Run("key Mouse0 down");
        Game.Wait(2f);
        Assert.True(TelneNia.Biomes.Swamp.SiphonTetherObject.Channeling(p));
        float lost = 600f - troll.GetHealth();
        // Over the 2 s hold, the drain lands between 1.2 and 2.2 seconds' worth of 14 × power.
        Assert.InRange(lost, 14f * power * 1.2f, 14f * power * 2.2f);
        // The caster heals half of what the troll lost.
        Assert.Equal(5f + lost * 0.5f, p.GetHealth(), 1);
        // 3 to start and 5/s, no second attack while channelling
        Assert.InRange(200f - p.GetEitr(), 3f + 5f * 1.2f, 3f + 5f * 2.2f);
        Game.Run("key Mouse0 up");
        Game.Wait(0.5f);
        Assert.False(TelneNia.Biomes.Swamp.SiphonTetherObject.Channeling(p));
        float h = troll.GetHealth();
        Game.Wait(1f);
        // The troll's health stays put for a second after release, so the tether stopped draining.
        Assert.Equal(h, troll.GetHealth());
    }

    [Fact]
    public void GraveTide_HitsEachFoeOnceAndSoaksIt()
    {
        var (p, w, troll, power) = Setup("MagicBogtideStaff", "Troll", 5f);
        int mark = Hits.Mark();
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(2f);
        var hit = Hits.On(troll, mark).Single();
        // GraveTide hits the troll exactly once for 26 × power blunt, with push 70 and stagger 1.
        // The config's TideBlunt value gives the same health loss.
        Hits.Is(hit, blunt: 26f * power, push: 70f, stagger: 1f);
        Assert.Equal(600f - TelneNia.Biomes.Swamp.SwampConfig.TideBlunt.Value * power, troll.GetHealth(), 2);
        Assert.True(Has(troll, "SE_MagicSoaked"));
        Assert.True(Has(troll, "Wet"));
        float speed = 7f;
        // Soaked scales move speed to 65%: 7 becomes 4.55.
        troll.GetSEMan().ModifySpeed(7f, ref speed);
        Assert.Equal(7f * 0.65f, speed, 3);
    }

    [Fact]
    public void RotBloom_PulsesDamageAndPullsFoes()
    {
        var (p, w, troll, power) = Setup("MagicBogtideStaff", "Troll", 14f, true);
        Assert.Equal(Cost(w, true), Cast(p, true), 2);
        float z0 = troll.transform.position.z;
        Game.Wait(2f);
        Assert.True(troll.GetHealth() <= 600f - 6f * power + 0.01f, "health " + troll.GetHealth());
        // The bloom pulls the troll toward the player, so its distance along z shrinks.
        Assert.True(troll.transform.position.z < z0);
    }

    [Fact]
    public void SpiritHowl_WolfBitesEachFoeOnce()
    {
        var (p, w, troll, power) = Setup("MagicWolfcallWand", "Troll", 6f);
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(2f);
        // The wolf bites once for 42 × power.
        Assert.Equal(600f - 42f * power, troll.GetHealth(), 1);
    }

    [Fact]
    public void CrystalBastion_WallShattersAtFiveSecondsIntoTheFan()
    {
        var (p, w, troll, power) = Setup("MagicGolemheartStaff", "Troll", 6f);
        var side = Game.Spawn("Troll", 5f);
        // The second troll stands 5 m to the side, inside the fan.
        side.transform.position += Vector3.right * 5f;
        Assert.Equal(Cost(w), Cast(p), 2);
        var wall = Wait(() => UnityEngine.Object.FindObjectsOfType<TelneNia.Biomes.Mountain.CrystalBastionObject>().FirstOrDefault(), 2f);
        Assert.NotNull(wall);
        float t0 = Time.time;
        var zdo = wall.GetComponent<ZNetView>().GetZDO();
        Assert.True(Wait(() => zdo.GetBool("shattered", false) ? "yes" : null, 6f) != null);
        // The wall shatters 5 s after it appears, to within a few frames, and the troll has taken
        // nothing at that moment.
        Assert.InRange(Time.time - t0, 4.97f, 5.05f);
        Assert.Equal(600f, troll.GetHealth());
        Game.Wait(0.5f);
        Assert.Equal(600f - 65f * power, troll.GetHealth(), 1);
        // Half a second later both trolls in the fan have lost 65 × power.
        Assert.Equal(600f - 65f * power, side.GetHealth(), 1);
    }

    /// <summary>Runs frames until the probe gives something, at most the given seconds.</summary>
    internal static T Wait<T>(System.Func<T> probe, float seconds) where T : class
    {
        // Runs at most seconds × 50 frames, so 2 s gives 100 frames, and probes once more at the
        // end. The result is null if nothing ever appeared.
        for (int i = 0; i < seconds * 50f; i++)
        {
            var r = probe();
            if (r != null) return r;
            Game.S.Frames(1);
        }
        return probe();
    }

    [Fact]
    public void GaleStep_GustsFoesAndThrowsTheCasterBack()
    {
        var (p, w, troll, power) = Setup("MagicGolemheartStaff", "Troll", 4f, true);
        Assert.Equal(Cost(w, true), Cast(p, true), 2);
        Game.Wait(0.6f);
        // The gust deals 6 × power to the troll 4 m ahead.
        Assert.Equal(600f - 6f * power, troll.GetHealth(), 1);
        Assert.True(Has(p, "SE_MagicGaleStep"));
        Game.Wait(2f);
        // The caster ends behind the start, past z of -1, with no fall damage.
        Assert.True(p.transform.position.z < -1f);
        Assert.False(Has(p, "SE_MagicGaleStep"));
        Assert.Equal(p.GetMaxHealth(), p.GetHealth());
    }

    [Fact]
    public void NeedleVolley_ThreeStingersHit()
    {
        var (p, w, troll, power) = Setup("MagicSquitoneedleWand", "Troll", 5f);
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(1.5f);
        // Three stingers each deal 15 × power; the check is done in doubles with a 0.05 tolerance.
        Assert.Equal(600.0 - 3f * 15f * power, troll.GetHealth(), 0.05);
    }

    [Fact]
    public void PitchGeyser_EruptsUnderTheFoeAndGluesIt()
    {
        var (p, w, troll, power) = Setup("MagicKingbrandStaff", "Troll", 10f);
        // The player looks at the troll before casting.
        Game.Run("look 0 5");
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(1.5f);
        // The geyser deals 60 × power and glues the troll in place.
        Assert.Equal(600f - 60f * power, troll.GetHealth(), 1);
        Assert.True(Has(troll, "SE_MagicPitchGlued"));
    }

    [Fact]
    public void Kingbrand_NoFoeMessageThenFlaresOnDeath()
    {
        var (p, w, neck, power) = Setup("MagicKingbrandStaff", "Neck", 8f, true);
        // Facing away from the Neck, the first brand finds no foe but still costs eitr.
        Game.Run("look 180 0");
        int m = Game.Mark();
        Assert.Equal(Cost(w, true), Cast(p, true), 2);
        Game.Wait(1f);
        Assert.Contains("No foe to brand", Game.Printed(m));
        Game.Run("look 0 0");
        p.AddEitr(100f);
        power = Power(p, w, true);
        Cast(p, true);
        Game.Wait(1f);
        var troll = Game.Spawn("Troll", 10f);
        // The 100 direct damage kills the branded Neck; its flare then hits the troll for 80 ×
        // power and blinds it.
        Combat.Hit(p, neck, new HitData.DamageTypes { m_damage = 100f }, neck.GetCenterPoint(), Vector3.forward, 0f, 0f, Skills.SkillType.BloodMagic);
        Game.Wait(0.5f);
        Assert.Equal(600f - 80f * power, troll.GetHealth(), 1);
        Assert.True(Has(troll, "SE_MagicSunBlind"));
    }

    [Fact]
    public void EchoPulse_WaveHitsAlongTheAim()
    {
        var (p, w, troll, power) = Setup("MagicEchochitinWand", "Troll", 8f);
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(1.5f);
        // The wave travelling along the aim hits the troll 8 m ahead for 34 × power.
        Assert.Equal(600f - 34f * power, troll.GetHealth(), 1);
    }

    [Fact]
    public void GravityWell_PullsThenCollapses()
    {
        var (p, w, troll, power) = Setup("MagicRunelanternStaff", "Troll", 12f);
        Game.Run("look 0 5");
        Assert.Equal(Cost(w), Cast(p), 2);
        Game.Wait(4f);
        float lost = 600f - troll.GetHealth();
        // The pull and collapse together deal between 110 and 220 × power within 4 s.
        Assert.InRange(lost, 110f * power - 0.1f, 220f * power);
    }

    [Fact]
    public void Mistwalk_TapDashesAndShovesFoesOnThePath()
    {
        var (p, w, troll, power) = Setup("MagicRunelanternStaff", "Troll", 5f, true);
        Assert.Equal(Cost(w, true), Cast(p, true), 2);
        Game.Wait(0.35f);
        Assert.True(Has(p, "SE_MagicMistwalk"));
        Game.Wait(1.5f);
        // The dash carries the player 10 to 14 m forward, past the troll at 5 m, and shoves it for
        // 12 × power.
        Assert.InRange(p.transform.position.z, 10f, 14f);
        Assert.Equal(600f - 12f * power, troll.GetHealth(), 1);
    }
}
