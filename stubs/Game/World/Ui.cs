// Stand-in for the game's text and interface (Localization, Terminal, Console, Chat, Hud, MessageHud, Menu, InventoryGui, Minimap, StoreGui, TextInput, ZInput): text goes to the host's output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;
    /// <summary>
    /// Always English in this stub, whereas the game returns the language the player chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        for (int pass = 0; pass < 4 && text.IndexOf('$') >= 0; pass++)
        {
            string next = s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var t) ? t : m.Value);
            if (next == text) break;
            text = next;
        }
        return text;
    }
}

public abstract class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    private static bool s_inited;
    public List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        private ConsoleEvent action;
        private ConsoleEventFailable actionFailable;
        private ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant(); Description = description; this.action = action;
            Set(isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, remoteCommand, onlyAdmin);
        }

        private void Set(bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, ConsoleOptionsFetcher fetcher, bool remote, bool onlyAdmin)
        {
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = fetcher; RemoteCommand = remote; OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => skipAllowedCheck || !IsCheat || IsCheatsEnabled();

        public object RunAction(ConsoleEventArgs args)
        {
            if (action != null) { action(args); return true; }
            return actionFailable != null ? actionFailable(args) : false;
        }
    }

    public static bool IsCheatsEnabled() => m_cheat;

    public static void InitTerminal()
    {
        if (s_inited) return;
        s_inited = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            var keys = new List<string>(commands.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys) if (!commands[k].IsSecret) args.Context?.AddString(k + " - " + commands[k].Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
    }

    protected virtual void Awake() => InitTerminal();

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        System.Console.Out.WriteLine(text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        InitTerminal();
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd))
        {
            if (!cmd.IsValid(this, skipAllowedCheck)) { if (!silentFail) AddString("'" + args[0] + "' requires devcommands"); return; }
            object r = cmd.RunAction(args);
            if (r is string err && !silentFail) AddString("Error executing command: " + err);
        }
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    protected override void Awake() { m_instance = this; base.Awake(); }
    /// <summary>
    /// Always false in this stub, whereas the game's Console reports whether its window is shown.
    /// </summary>
    public static bool IsVisible() => false;
    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    private static Chat m_instance;
    public static Chat instance => m_instance;

    protected override void Awake() { m_instance = this; base.Awake(); }
    /// <summary>
    /// Always false in this stub, whereas the game's Chat reports whether its input field has
    /// focus.
    /// </summary>
    public bool HasFocus() => false;
    public override void AddString(string text) { m_chatBuffer.Add(text); System.Console.Out.WriteLine("[Chat] " + text); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    /// <summary>Stand-in: set by the host to hide the HUD.</summary>
    public bool m_userHidden;
    private void Awake() { instance = this; }
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    private string m_center;
    private float m_centerUntil;
    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        string msg = Localization.instance.Localize(text);
        if (amount > 1) msg += " x" + amount;
        // A centre message already showing is not shown again, as on screen.
        if (type == MessageType.Center && msg == m_center && Time.time < m_centerUntil) return;
        if (type == MessageType.Center) { m_center = msg; m_centerUntil = Time.time + 2f; }
        m_shown.Add(msg);
        if (m_shown.Count > 100) m_shown.RemoveAt(0);
        System.Console.Out.WriteLine("[Message " + type + "] " + msg);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    /// <summary>Stand-in: whether the pause menu is open.</summary>
    public static bool StandInVisible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => StandInVisible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    /// <summary>Stand-in: whether the inventory screen is open.</summary>
    public static bool StandInVisible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => StandInVisible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public static bool StandInOpen;
    private void Awake() { instance = this; }
    public static bool IsOpen() => StandInOpen;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public static bool StandInVisible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => StandInVisible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    /// <summary>Stand-in: whether a text box has focus.</summary>
    public static bool StandInVisible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => StandInVisible;
}

public class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 }, { "Use", KeyCode.E },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift }, { "Forward", KeyCode.W },
        { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D }, { "Hide", KeyCode.R }, { "Inventory", KeyCode.Tab },
        { "Map", KeyCode.M }, { "Sit", KeyCode.X }, { "AltPlace", KeyCode.LeftShift }, { "AutoRun", KeyCode.Q }, { "Dodge", KeyCode.LeftAlt },
    };

    /// <summary>
    /// Buttons map to a fixed key table here and a name not in it gives false, whereas the game's
    /// ZInput reads bindings the player can change.
    /// </summary>
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var k) && Input.GetKeyDown(k);
}
