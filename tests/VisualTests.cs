/*
 * Checks how the mod's visuals respond to settings, working through the Game helper against a
 * running game. It covers the glow light on wand and staff tips, the spell effect carrier that
 * follows a character, sprites and materials from embedded assets, and camera shake. Each test
 * that changes a setting puts it back in a finally block, so later tests start from the same
 * values.
 */
using System.IO;
using System.Linq;
using TelneNia.Fx;
using TelneNia.Util;
using UnityEngine;
using Xunit;

namespace Tests;

public class VisualTests
{
    /// <summary>
    /// Reads the Light on the MagicGlow child under a weapon prefab's attach point.
    /// </summary>
    private static Light Glow(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).transform.Find("attach/MagicGlow").GetComponent<Light>();

    private static void Set(string section, string key, string value) => Game.Run($"config {section} {key} {value}");

    [Fact]
    public void WandSize_ScalesWandsAndAmbersapFromTheirSettings_StaffsKept()
    {
        // Game.S is read only for its getter's side effects, and the value is thrown away.
        _ = Game.S;
        float w0 = Glow("MagicWispwoodWand").range, s0 = Glow("MagicStagcrownStaff").range, a0 = Glow("MagicAmbersapStaff").range;
        try
        {
            Set("Wands", "SizeScale", "3");
            Set("Staffs", "AmbersapLength", "1.275");
            // Range scales with the square root of the size ratio. The wand setting goes from 1.5
            // to 3, a ratio of 2, so the range becomes w0 times the square root of 2. The Ambersap
            // length goes from 0.85 to 1.275, a ratio of 1.5, and its range takes the square root
            // of that ratio's cube root.
            Assert.Equal(w0 * Mathf.Sqrt(2f), Glow("MagicWispwoodWand").range, 3);
            Assert.Equal(a0 * Mathf.Sqrt(Mathf.Pow(1.5f, 1f / 3f)), Glow("MagicAmbersapStaff").range, 3);
            // The Stagcrown staff reads neither setting, so its range is compared exactly.
            Assert.Equal(s0, Glow("MagicStagcrownStaff").range);
        }
        finally
        {
            Set("Wands", "SizeScale", "1.5");
            Set("Staffs", "AmbersapLength", "0.85");
        }
        // Once the settings are restored, the ranges return to their starting values, so the
        // scaling is recomputed from the settings and does not compound.
        Assert.Equal(w0, Glow("MagicWispwoodWand").range, 3);
        Assert.Equal(a0, Glow("MagicAmbersapStaff").range, 3);
    }

    [Fact]
    public void Weapons_CarryATipLight()
    {
        _ = Game.S;
        foreach (var w in new[] { "MagicDawnfeatherWand", "MagicStagcrownStaff" })
            Assert.Contains(ObjectDB.instance.GetItemPrefab(w).transform.Find("attach").GetComponentsInChildren<Light>(true), l => l.enabled && l.name == "MagicGlow");
    }

    [Fact]
    public void SpellFxCarrier_BuildsTheEffectFollowsItsCharacterAndExpires()
    {
        var p = Game.Fresh();
        var go = SpellFx.Burst("honeyedtea_drink", p.transform.position, Quaternion.identity, 1f, 1f, p, Vector3.up * 1.5f);
        Assert.Equal(SpellFx.CarrierName, Utils.GetPrefabName(go));
        Assert.Equal("honeyedtea_drink", go.GetComponent<ZNetView>().GetZDO().GetString("fx", ""));
        Assert.NotNull(go.transform.Find("fx_honeyedtea_drink"));
        // Moving the character 3 m and waiting two frames checks that the carrier follows it and
        // keeps the 1.5 m upward offset.
        p.transform.position += new Vector3(3f, 0f, 0f);
        Game.S.Frames(2);
        Assert.Equal(p.transform.position + Vector3.up * 1.5f, go.transform.position);
        // Unity's overloaded == makes a destroyed object compare equal to null, so this checks
        // that the carrier has expired.
        Game.Wait(1.2f);
        Assert.True(go == null);
    }

    [Fact]
    public void EmbeddedIcons_UsedByGrownFormations_MissingModelsGiveTintedPlaceholders()
    {
        _ = Game.S;
        var piece = ZNetScene.instance.GetPrefab("MagicDawnquartzFormationGrown").GetComponent<Piece>();
        Assert.Equal("obj_dawnquartzformation_icon.png", piece.m_icon.name);
        var mats = ObjectDB.instance.GetItemPrefab("MagicDawnquartz").GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToList();
        Assert.NotEmpty(mats);
        Assert.All(mats, m => Assert.EndsWith("_magic", m.name));
    }

    [Fact]
    public void EmbeddedAssets_ExistsOpenLoadSprite_AbsentFilesGiveNull()
    {
        _ = Game.S;
        const string icon = "obj_mistheartformation_icon.png";
        Assert.True(EmbeddedAssets.Exists(icon));
        using (var s = EmbeddedAssets.Open(icon)) Assert.True(s.Length > 8);
        var sprite = EmbeddedAssets.LoadSprite(icon);
        Assert.Equal(icon, sprite.name);
        Assert.True(sprite.texture.width > 2);
        // A missing name, including null, gives false from Exists and null from LoadSprite, while
        // Open throws.
        Assert.False(EmbeddedAssets.Exists(null));
        Assert.False(EmbeddedAssets.Exists("nothing.png"));
        Assert.Null(EmbeddedAssets.LoadSprite("nothing.png"));
        Assert.Null(EmbeddedAssets.ReadVector("wpn_dawnfeatherwand_tip.txt"));
        Assert.Throws<FileNotFoundException>(() => EmbeddedAssets.Open("nothing.png"));
    }

    [Fact]
    public void CameraShake_ScaledBySetting_ZeroTurnsItOff()
    {
        var p = Game.Fresh();
        Game.Wait(1.5f);
        Assert.Equal(0f, GameCamera.instance.GetShake());
        SpellFx.Shake(p.transform.position, 0.5f, 14f);
        // With the setting at its restored value of 1, a 0.5 shake reads back as 0.5. At 0 it is
        // suppressed and at 2 it doubles to 1, so the setting acts as a multiplier.
        Assert.Equal(0.5f, GameCamera.instance.GetShake(), 3);
        Game.Wait(1f);
        try
        {
            Set("Effects", "CameraShake", "0");
            SpellFx.Shake(p.transform.position, 0.5f, 14f);
            Assert.Equal(0f, GameCamera.instance.GetShake());
            Set("Effects", "CameraShake", "2");
            SpellFx.Shake(p.transform.position, 0.5f, 14f);
            Assert.Equal(1f, GameCamera.instance.GetShake(), 3);
        }
        finally { Set("Effects", "CameraShake", "1"); }
    }
}
