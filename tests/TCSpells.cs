using System.Linq;
using TelneNia.Spells;
using UnityEngine;
using Xunit;

namespace Tests;

public class TCSpells
{
    /// <summary>Spell power the mod gives the player for this weapon now (skills are 0 after Fresh).</summary>
    internal static float Power(Player p, ItemDrop.ItemData w, bool secondary = false)
    {
        Spell s = SpellBook.ForWeapon(w, secondary);
        return SpellBook.PowerFor(p, s.Skill, w) * Balance.DamageFactor(s.Id);
    }



    internal static bool Has(Character c, string se) => c.GetSEMan().GetStatusEffects().Any(e => e.name == se);

    [Fact]
    public void P8_GraveTide_HitsEachFoeOnceAndSoaksIt()
    {
        var p = Game.Fresh();
        var w = Game.Equip("MagicBogtideStaff");
        var troll = Game.Spawn("Troll", 5f);
        float power = Power(p, w);
        Game.Run("tap Mouse0");
        Game.Wait(2f);
        Assert.Equal(600f - TelneNia.Biomes.Swamp.SwampConfig.TideBlunt.Value * power, troll.GetHealth(), 2);
        Assert.True(Has(troll, "SE_MagicSoaked"));
        Assert.True(Has(troll, "Wet"));
        Assert.InRange(p.GetEitr(), 174f, 176f);
    }
}
