/*
 * Wraps one BepInEx log source named after the mod, which is created on first use. Info always
 * writes. Warnings and errors are deduplicated by key: the first occurrence of a key is written,
 * and repeats appear only with verbose logging on.
 */
using System.Collections.Generic;
using BepInEx.Logging;

namespace TelneNia;

/// <summary>The mod's log: a repeating warning or error is written once per session unless the
/// verbose log is on.</summary>
internal static class Log
{
    private static ManualLogSource _src;
    private const int MaxSeen = 2000;
    private static readonly HashSet<string> Seen = new();

    private static ManualLogSource Src => _src ??= BepInEx.Logging.Logger.CreateLogSource("Eitrbound");

    public static bool VerboseOn => MagicPlugin.VerboseLog != null && MagicPlugin.VerboseLog.Value;

    public static void Info(string text) => Src.LogInfo(text);

    public static void Verbose(string text)
    {
        if (VerboseOn) Src.LogInfo(text);
    }

    public static void Warn(string text) => WarnOnce(text, text);

    public static void Error(string text) => ErrorOnce(text, text);

    public static void WarnOnce(string key, string text)
    {
        if (First(key)) { Src.LogWarning(text); return; }
        if (VerboseOn) Src.LogWarning(text);
    }

    public static void ErrorOnce(string key, string text)
    {
        if (First(key)) { Src.LogError(text); return; }
        if (VerboseOn) Src.LogError(text);
    }

    private static bool First(string key)
    {
        // Once 2000 keys are stored no key counts as new, so from then on warnings and errors
        // appear only with verbose logging.
        if (Seen.Count >= MaxSeen) return false;
        return Seen.Add(key ?? "");
    }
}
