using BepInEx.Configuration;
using UnityEngine;

namespace TelneNia.Controls;

/// <summary>
/// Reads a shortcut by its main key and its own modifiers only, so another held key (walking
/// with W) does not block it. Mouse buttons count; a shortcut set to None is never down or held.
/// </summary>
internal static class Keys
{
    public static bool Set(KeyboardShortcut k) => k.MainKey != KeyCode.None;

    /// <summary>True on the frame the main key goes down with its modifiers held.</summary>
    public static bool Down(KeyboardShortcut k) => Set(k) && Input.GetKeyDown(k.MainKey) && Modifiers(k);

    public static bool Held(KeyboardShortcut k) => Set(k) && Input.GetKey(k.MainKey) && Modifiers(k);

    private static bool Modifiers(KeyboardShortcut k)
    {
        foreach (KeyCode m in k.Modifiers)
            if (!Input.GetKey(m)) return false;
        return true;
    }
}
