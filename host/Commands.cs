/*
 * Turns console commands into scripted actions on a running game session. Register stores the
 * session and adds each command through Add, whose wrapper catches any exception and prints it, so
 * a bad line does not end the script. Commands split their words from the console line: index 0 is
 * the command word, so arguments start at index 1. Most commands act on the local player and print
 * a result. Several then advance frames, so the game sees the change before the next line runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Host;

/// <summary>The game console's own commands that the start offers, each a few lines over the stand-in game.</summary>
internal static class Commands
{
    /// <summary>
    /// Only Look reads this field, and Look is reached only through a command that Register adds,
    /// so it is set by then.
    /// </summary>
    private static Session _s;
    /// <summary>
    /// Read on every use rather than cached, so each command sees whichever local player exists
    /// when it runs.
    /// </summary>
    private static Player P => Player.m_localPlayer;
    /// <summary>
    /// Invariant culture, so script numbers such as 0.5 parse and print the same on any machine
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Session s)
    {
        _s = s;
        // Session.Wait turns seconds into frames of 0.02 s with at least one: wait 2 runs 100
        // frames, and wait 0 still runs 1.
        Add("wait", "wait <seconds>: run the game for a while", a => s.Wait(F(a, 1, 1f)));
        Add("spawn", "spawn <prefab> [count] [distance]: in front of the player", Spawn);
        Add("give", "give <item> [count] [quality]", a => Give(a[1], I(a, 2, 1), I(a, 3, 1)));
        Add("craft", "craft <item>: at a station in range, paying the recipe", a => Craft(a[1]));
        Add("equip", "equip <item>", a => Equip(a[1], true));
        Add("unequip", "unequip <item>", a => Equip(a[1], false));
        Add("use", "use <item>: eat it, or use a page", a => { var it = Find(a[1]); if (it != null) P.UseItem(P.GetInventory(), it, true); });
        // With no third word the key goes down. Any third word other than down releases it.
        Add("key", "key <KeyCode> down|up", a => Input.SetKey(Key(a[1]), a.Length < 3 || a[2] == "down"));
        // The frame between press and release lets the game read the key as pressed for exactly
        // one frame.
        Add("tap", "tap <KeyCode>: press and release", a => { var k = Key(a[1]); Input.SetKey(k, true); s.Frames(1); Input.SetKey(k, false); s.Frames(1); });
        Add("build", "build <piece>: place a piece of the equipped tool's table in front of the player", a => Build(a[1]));
        Add("remove", "remove: the nearest piece of the tool's table in front of the player, refunded", a => { Session.Print(P.RemovePiece() ? "removed" : "remove: no piece in front"); s.Frames(1); });
        Add("look", "look <yaw> <pitch>: turn the view", a => Look(F(a, 1, 0f), F(a, 2, 0f)));
        // Parsing ignores case. An unknown biome name throws, and the wrapper in Add prints the
        // error.
        Add("biome", "biome <name>: the biome under the player", a => StandInGame.SetBiome((Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), a[1], true)));
        Add("tod", "tod <0..1>: the time of day", a => StandInGame.SetTimeOfDay(F(a, 1, 0.5f)));
        Add("status", "status: the player", a => Session.Print(Status(P)));
        Add("near", "near [radius]: creatures and objects near the player", a => Session.Print(Near(F(a, 1, 20f))));
        Add("hud", "hud: the labels drawn in the last frame", a => Session.Print(string.Join("\n", GUI.Drawn.Select(d => d.text))));
        // Falls back to the prefab's own item data when the player carries none, so a tooltip
        // shows for items not yet owned.
        Add("tooltip", "tooltip <item>", a => { var it = Find(a[1]) ?? ItemOf(a[1]); if (it != null) Session.Print(Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(it, it.m_quality, false, 0f, -1, false))); });
        Add("config", "config <section> <key> [value]: read or set a setting", Config);
        Add("sync", "sync: the server's admin-only settings arrive", a => SynchronizationManager.InvokeOnConfigurationSynchronized(false));
        Add("save", "save: the world and the player", a => { StandInGame.Save(); Session.Print("saved"); });
        Add("quit", "quit", a => s.Stop());
    }

    /// <summary>
    /// Missing arguments throw an index error and malformed numbers throw a format error. Both end
    /// here as "name: message".
    /// </summary>
    private static void Add(string name, string help, Action<string[]> run)
        => new Terminal.ConsoleCommand(name, help, args =>
        {
            try { run(args.Args); }
            catch (Exception e) { Session.Print(name + ": " + e.Message); }
        });

    /// <summary>
    /// A missing argument gives the default, but a present, malformed one throws rather than
    /// falling back.
    /// </summary>
    private static float F(string[] a, int i, float d) => a.Length > i ? float.Parse(a[i], Inv) : d;
    private static int I(string[] a, int i, int d) => a.Length > i ? int.Parse(a[i], Inv) : d;
    private static KeyCode Key(string k) => (KeyCode)Enum.Parse(typeof(KeyCode), k, true);

    private static void Spawn(string[] a)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(a[1]);
        if (prefab == null) { Session.Print("spawn: no prefab " + a[1]); return; }
        // Count defaults to 1 and distance to 3 m in front of the player.
        int n = I(a, 2, 1);
        float d = F(a, 3, 3f);
        Transform t = P.transform;
        for (int i = 0; i < n; i++)
        {
            // Copies spread 1.5 m apart along the player's right, centred on the forward point.
            // With n = 3 the offsets are -1.5, 0 and 1.5; with n = 1 the offset is 0.
            Vector3 pos = t.position + t.forward * d + t.right * (i - (n - 1) * 0.5f) * 1.5f;
            // Each copy stands on the ground at its own x and z, so the player's height does not
            // matter.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            // Each copy turns to face back toward the player.
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-t.forward));
        }
        Session.Print("spawned " + n + " " + a[1]);
    }

    private static ItemDrop.ItemData ItemOf(string name)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        return prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData : null;
    }

    private static void Give(string name, int count, int quality)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) { Session.Print("give: no item " + name); return; }
        // A null result is taken as a full inventory. The item gets the given quality and variant
        // 0.
        var item = P.GetInventory().AddItem(name, count, quality, 0, 0L, "");
        Session.Print(item != null ? "gave " + count + " " + name : "give: no room for " + name);
    }

    /// <summary>An inventory item by prefab name or by its shared name.</summary>
    private static ItemDrop.ItemData Find(string name)
        => P.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name)
           ?? P.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);

    private static void Equip(string name, bool on)
    {
        var item = Find(name);
        if (item == null) { Session.Print("no " + name + " in the inventory"); return; }
        if (on) P.EquipItem(item);
        else P.UnequipItem(item);
        // The message reports m_equipped after the call, so a refused equip prints unequipped.
        Session.Print((item.m_equipped ? "equipped " : "unequipped ") + name);
    }

    private static void Craft(string name)
    {
        // Takes the first enabled recipe whose result prefab has this name.
        Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == name && x.m_enabled);
        if (r == null) { Session.Print("craft: no recipe for " + name); return; }
        // The station counts by its m_name within 20 m of the player. A recipe with no station
        // skips the check.
        if (r.m_craftingStation != null && !UnityEngine.Object.FindObjectsOfType<CraftingStation>()
                .Any(c => c.m_name == r.m_craftingStation.m_name && Vector3.Distance(c.transform.position, P.transform.position) < 20f))
        { Session.Print("craft: needs " + r.m_craftingStation.m_name + " in range"); return; }
        var inv = P.GetInventory();
        // Every resource is checked before any is removed, so a missing one leaves the inventory
        // untouched.
        foreach (var req in r.m_resources.Where(q => q.m_amount > 0))
            if (inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            { Session.Print("craft: missing " + req.m_resItem.name + " x" + req.m_amount); return; }
        foreach (var req in r.m_resources.Where(q => q.m_amount > 0))
            inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        // The crafted items get quality 1 and the recipe's amount.
        inv.AddItem(name, r.m_amount, 1, 0, 0L, "");
        Session.Print("crafted " + r.m_amount + " " + name);
    }

    private static void Build(string name)
    {
        // Matches the piece by GameObject name in the equipped tool's table. With no table the
        // null chain leads to the no-piece message.
        Piece piece = P.GetBuildPieces()?.m_pieces.FirstOrDefault(g => g != null && g.name == name)?.GetComponent<Piece>();
        if (piece == null) { Session.Print("build: no piece " + name + " in the equipped tool's table"); return; }
        Session.Print(P.PlacePiece(piece) ? "placed " + name : "build: " + name + " refused");
    }

    private static void Look(float yaw, float pitch)
    {
        Vector3 e = P.GetLookDir();
        // Current yaw in degrees, with 0 along +z: a direction of (1, 0, 0) gives 90.
        float y0 = Mathf.Atan2(e.x, e.z) * Mathf.Rad2Deg;
        // Pitch is positive when looking down, since a negative y gives a positive angle.
        float p0 = -Mathf.Asin(Mathf.Clamp(e.y, -1f, 1f)) * Mathf.Rad2Deg;
        // Sends the difference to the target. DeltaAngle takes the shorter way, so from yaw 350 to
        // 10 it gives +20. The pitch difference is sent negated.
        P.SetMouseLook(new Vector2(Mathf.DeltaAngle(y0, yaw), -(pitch - p0)));
        // One frame lets the turn take effect before the next command.
        _s.Frames(1);
    }

    private static void Config(string[] a)
    {
        // Searches the settings of every loaded plugin and takes the first that has this section
        // and key.
        var entry = Chainloader.PluginInfos.Values.Select(i => ((BaseUnityPlugin)i.Instance).Config)
            .Where(c => c.ContainsKey(new ConfigDefinition(a[1], a[2]))).Select(c => c[a[1], a[2]]).FirstOrDefault();
        if (entry == null) { Session.Print("config: no setting [" + a[1] + "] " + a[2]); return; }
        // The remaining words are joined with spaces, so values that contain spaces can be set.
        if (a.Length > 3) entry.SetSerializedValue(string.Join(" ", a.Skip(3)));
        Session.Print("[" + a[1] + "] " + a[2] + " = " + entry.GetSerializedValue());
    }

    /// <summary>
    /// Numbers print with at most one decimal: a health of 37.25 shows as 37.3. Items show prefab
    /// names where they have one, else shared names, plus any custom data as key=value.
    /// </summary>
    internal static string Status(Player p)
    {
        var sb = new StringBuilder();
        sb.AppendFormat(Inv, "health {0:0.#}/{1:0.#}, stamina {2:0.#}/{3:0.#}, eitr {4:0.#}/{5:0.#}\n",
            p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina(), p.GetEitr(), p.GetMaxEitr());
        sb.AppendLine("skills: " + string.Join(", ", new[] { Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic }
            .Select(k => k + " " + p.GetSkills().GetSkillLevel(k).ToString("0.##", Inv))));
        sb.AppendLine("effects: " + Effects(p));
        sb.AppendLine("equipped: " + string.Join(", ", p.GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab?.name ?? i.m_shared.m_name)));
        sb.Append("inventory:");
        foreach (var i in p.GetInventory().GetAllItems())
            sb.Append("\n  " + (i.m_dropPrefab?.name ?? i.m_shared.m_name) + " x" + i.m_stack + " q" + i.m_quality
                      + (i.m_customData.Count > 0 ? " " + string.Join(" ", i.m_customData.Select(kv => kv.Key + "=" + kv.Value)) : ""));
        return sb.ToString();
    }

    /// <summary>
    /// Remaining time is shown only for effects with a positive m_ttl.
    /// </summary>
    private static string Effects(Character c)
        => string.Join(", ", c.GetSEMan().GetStatusEffects().Select(e => e.name + (e.m_ttl > 0f ? " " + e.GetRemaningTime().ToString("0.0", Inv) + "s" : "")));

    private static string Near(float radius)
    {
        var sb = new StringBuilder();
        // The local player is excluded, and the distance is measured between transform positions.
        foreach (var c in Character.GetAllCharacters().Where(c => c != P && Vector3.Distance(c.transform.position, P.transform.position) <= radius))
            sb.AppendLine(string.Format(Inv, "{0} at {1:0.#} m: health {2:0.#}/{3:0.#}{4}{5} effects: {6}", Name(c.gameObject),
                Vector3.Distance(c.transform.position, P.transform.position), c.GetHealth(), c.GetMaxHealth(), c.IsDead() ? " (dead)" : "",
                c.GetBaseAI()?.GetTargetCreature() is Character t ? " (targets " + Name(t.gameObject) + ")" : "", Effects(c)));
        // Second pass: networked objects without a Character, so creatures are not listed twice.
        foreach (var z in UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(z => z.GetComponent<Character>() == null
                     && Vector3.Distance(z.transform.position, P.transform.position) <= radius))
            sb.AppendLine(string.Format(Inv, "{0} at {1:0.#} m", Name(z.gameObject), Vector3.Distance(z.transform.position, P.transform.position)));
        // The trailing newline is trimmed, and an empty scan prints nothing near.
        return sb.Length > 0 ? sb.ToString().TrimEnd() : "nothing near";
    }

    /// <summary>
    /// Removes the (Clone) suffix that Unity adds to instantiated object names.
    /// </summary>
    private static string Name(GameObject go) => go.name.Replace("(Clone)", "");
}
