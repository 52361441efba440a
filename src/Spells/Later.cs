using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Spells;

/// <summary>Runs an action once after a delay, on the main thread, from the per-frame pump in CastSteps.Update.</summary>
internal static class Later
{
    private static readonly List<KeyValuePair<float, Action>> Queue = new();

    /// <summary>A delay of 0 or less runs the action at once, so untimed hits land on the cast frame.</summary>
    public static void Run(float delaySeconds, Action action)
    {
        if (action == null) return;
        if (delaySeconds <= 0f) { Invoke(action); return; }
        Queue.Add(new KeyValuePair<float, Action>(Time.time + delaySeconds, action));
    }

    internal static void Pump()
    {
        if (Queue.Count == 0) return;
        float now = Time.time;
        // Taken out before running, so an action may queue more without disturbing this pass.
        List<KeyValuePair<float, Action>> due = Queue.FindAll(x => x.Key <= now);
        if (due.Count == 0) return;
        Queue.RemoveAll(x => x.Key <= now);
        due.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (var d in due) Invoke(d.Value);
    }

    private static void Invoke(Action action)
    {
        try { action(); }
        catch (Exception e) { Log.WarnOnce("later:" + e.GetType().Name, "delayed spell step failed: " + e); }
    }
}
