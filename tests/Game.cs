using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One game for the whole test run, booted by the host in a temporary root: the chainloader loads the built mod,
/// the registration runs. Each test starts from <see cref="Fresh"/> and drives it with console lines.
/// </summary>
public static class Game
{
    /// <summary>A setting that the legacy settings file carries, so the migration can be seen.</summary>
    public const string LegacyPanelX = "0.5";
    private static Session _session;
    private static readonly StringBuilder Out = new();

    public static Session S => _session ??= Boot();
    public static Player P { get { _ = S; return Player.m_localPlayer; } }
    public static string Root => S.Root;

    private static Session Boot()
    {
        string root = Path.Combine(Path.GetTempPath(), "telnenia-tests-" + Guid.NewGuid().ToString("N"));
        string config = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "PeltaLix.MagicalAdditions.cfg"),
            "[Grimoire]\nSpellPanelX = " + LegacyPanelX + "\n");
        System.Console.SetOut(new Tee(System.Console.Out));
        return Session.Start(root);
    }

    /// <summary>Runs console lines, as typed into the game's console.</summary>
    public static void Run(params string[] lines)
    {
        foreach (string l in lines) S.Run(l);
    }

    public static void Wait(float seconds) => S.Wait(seconds);

    /// <summary>What was printed (console, messages, log) since the mark.</summary>
    public static string Printed(int since) { lock (Out) return Out.ToString(since, Out.Length - since); }
    public static int Mark() { _ = S; lock (Out) return Out.Length; }

    /// <summary>The player as new: nothing worn or carried, skills at 0, full health, no effects, keys up, creatures gone.</summary>
    public static Player Fresh(float eitr = 200f)
    {
        Player p = P;
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) Input.SetKey(k, false);
        // The HUD and the grimoire hold back a repeated message for up to 2 s; the last test's must not swallow this one's.
        S.Wait(2.1f);
        foreach (var c in Character.GetAllCharacters().Where(c => c != p).ToList())
            ZNetScene.instance.Destroy(c.gameObject);
        // Spell objects (hives, lanterns, walls, pools, tethers, effect carriers) outlive their cast.
        foreach (var b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            if (b != null && b.GetType().Namespace?.StartsWith("TelneNia.Biomes") == true && b.GetComponent<Character>() == null)
                UnityEngine.Object.Destroy(b.gameObject);
        foreach (var z in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            if (z.name.StartsWith("Magic") && !z.name.Contains("Formation") && z.GetComponent<ItemDrop>() == null)
                ZNetScene.instance.Destroy(z.gameObject);
        foreach (var i in p.GetInventory().GetAllItems().ToList())
        {
            if (i.m_equipped) p.UnequipItem(i, false);
            p.GetInventory().RemoveItem(i);
        }
        p.GetSEMan().RemoveAllStatusEffects();
        foreach (var skill in p.GetSkills().GetSkillList()) { skill.m_level = 0f; skill.m_accumulator = 0f; }
        p.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        p.SetLook(0f, 0f);
        foreach (var food in p.GetFoods()) food.m_time = 0f;
        S.Frames(1);
        p.m_baseEitr = eitr;
        p.AddEitr(eitr);
        p.AddStamina(1000f);
        p.SetHealth(p.GetMaxHealth());
        S.Frames(2);
        return p;
    }

    /// <summary>Spawns a creature in front of the player and returns it.</summary>
    public static Character Spawn(string prefab, float distance = 4f)
    {
        var before = Character.GetAllCharacters().ToList();
        Run($"spawn {prefab} 1 {distance}");
        return Character.GetAllCharacters().Except(before).Single();
    }

    /// <summary>Gives and equips an item; returns it.</summary>
    public static ItemDrop.ItemData Equip(string item, int quality = 1)
    {
        Run($"give {item} 1 {quality}", $"equip {item}");
        return P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == item);
    }

    private sealed class Tee : TextWriter
    {
        private readonly TextWriter _inner;
        public Tee(TextWriter inner) => _inner = inner;
        public override Encoding Encoding => _inner.Encoding;
        public override void Write(char value) { lock (Out) Out.Append(value); }
        public override void Write(string value) { lock (Out) Out.Append(value); }
        public override void WriteLine(string value) { lock (Out) Out.Append(value).Append('\n'); }
    }
}
