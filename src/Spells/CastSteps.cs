using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Spells;

/// <summary>The per-frame steps of casting: the delayed hits, the cast animation of a Grimoire cast, and the charge hold.</summary>
internal static class CastSteps
{
    private static readonly List<Player> Charging = new();

    /// <summary>The cast steps have no settings of their own; the step keeps its place in the start-up order.</summary>
    public static void Bind()
    {
        Charging.Clear();
    }

    public static void Update()
    {
        Later.Pump();
        // A charging caster turns with the aim, as a held attack would.
        for (int i = Charging.Count - 1; i >= 0; i--)
        {
            Player p = Charging[i];
            if (p == null || p.IsDead()) { Charging.RemoveAt(i); continue; }
            Vector3 look = p.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude > 0.0001f) p.transform.rotation = Quaternion.LookRotation(look.normalized);
        }
    }

    /// <summary>A Grimoire cast runs no attack, so its animation is triggered here.</summary>
    public static void PlayCast(Player p, string animation)
    {
        if (p == null || string.IsNullOrEmpty(animation)) return;
        ZSyncAnimation zanim = p.GetComponent<ZSyncAnimation>();
        if (zanim != null) { zanim.SetTrigger(animation); return; }
        Animator anim = p.GetComponentInChildren<Animator>();
        if (anim != null) anim.SetTrigger(animation);
    }

    public static void SetCharging(Player p, bool charging)
    {
        if (p == null) return;
        Charging.Remove(p);
        if (charging) Charging.Add(p);
    }
}
