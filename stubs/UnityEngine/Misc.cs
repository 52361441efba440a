// Stand-in for the Unity engine (UnityEngine): time, input, logging, application, screen and asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        private static float _fixed = 0.02f;
        internal static bool _inFixed;
        public static float time { get; private set; }
        public static float deltaTime => _inFixed ? _fixed : _dt;
        private static float _dt;
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float fixedDeltaTime { get => _fixed; set => _fixed = value; }
        public static float fixedTime { get; private set; }
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            _dt = dt * timeScale; time += _dt;
            // The fixed step follows each frame's scaled delta here and overwrites any value set
            // through fixedDeltaTime, unlike Unity, where fixedDeltaTime stays as set.
            _fixed = _dt; fixedTime = time;
        }
        internal static void Reset() { time = 0f; _dt = 0f; unscaledDeltaTime = 0f; unscaledTime = 0f; fixedTime = 0f; frameCount = 0; realtimeSinceStartup = 0f; timeScale = 1f; _fixed = 0.02f; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36,
        Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightMeta = 309, RightCommand = 309, RightApple = 309, LeftMeta = 310, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    /// <summary>Key and mouse state; the host sets it between frames with SetKey (stand-in API).</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && _held.Add(key)) { _down.Add(key); _up.Remove(key); }
            else if (!down && _held.Remove(key)) { _up.Add(key); _down.Remove(key); }
        }
        internal static void EndFrame() { _down.Clear(); _up.Clear(); mouseScrollDelta = Vector2.zero; inputString = ""; }
        internal static void Clear() { _held.Clear(); _down.Clear(); _up.Clear(); _axes.Clear(); }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        /// <summary>
        /// An axis not in the table reads as 0, unlike Unity, which throws for an axis that is not
        /// set up.
        /// </summary>
        public static float GetAxis(string axisName) => _axes.TryGetValue(axisName, out float v) ? v : 0f;
    }


    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static void Write(LogType type, string text)
        {
            string tag = type switch { LogType.Warning => "Warning", LogType.Error => "Error", LogType.Exception => "Exception", _ => "Log" };
            lock (global::System.Console.Out) global::System.Console.Out.WriteLine("[Unity " + tag + "] " + text);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        /// <summary>
        /// The context is ignored, unlike Unity, which uses it to link the message to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
    }


    /// <summary>No bundle ships with the mod: every Load returns null.</summary>
    public sealed class AssetBundle : Object
    {
        private AssetBundle() { }
        public static AssetBundle LoadFromMemory(byte[] binary) => Load(binary != null && binary.Length > 0 ? "memory" : null);
        public static AssetBundle LoadFromFile(string path) => Load(path != null && File.Exists(path) ? path : null);
        private static AssetBundle Load(string source)
        {
            if (source != null) Debug.LogError("Unable to read header from archive file: " + source);
            return null;
        }
        public T LoadAsset<T>(string name) where T : Object => null;
    }
}
