// Stand-in for BepInEx (BepInEx.Configuration.KeyboardShortcut): a main key plus modifiers, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
        }

        /// <summary>
        /// Unlike the library's KeyboardShortcut, this stub has no IsDown, IsPressed or IsUp
        /// checks.
        /// </summary>
        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (_allKeys ?? Array.Empty<KeyCode>()).Skip(1);

        /// <summary>File form: main key first, then the modifiers ("G + LeftControl").</summary>
        public string Serialize() => string.Join(" + ", (_allKeys ?? new[] { KeyCode.None }).Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logging.Logger.Source.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        /// <summary>Display form: modifiers first ("LeftControl + G"), "Not set" when empty.</summary>
        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey).Select(k => k.ToString()));

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
