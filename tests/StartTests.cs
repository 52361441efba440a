using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void S1_LoaderFindsThePluginWithItsIdentity()
    {
        _ = Game.S;
        var info = Chainloader.PluginInfos["PeltaLix.Eitrbound"];
        Assert.Equal("Eitrbound", info.Metadata.Name);
        Assert.Equal("0.8.8", info.Metadata.Version.ToString());
        Assert.Same(typeof(TelneNia.MagicPlugin).Assembly, info.Instance.GetType().Assembly);
        Assert.Equal(17, TelneNia.Spells.SpellBook.Count);
    }
}
