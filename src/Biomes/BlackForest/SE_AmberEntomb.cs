using System;
using System.Collections.Generic;
using HarmonyLib;
using TelneNia.Fx;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest;

/// <summary>
/// Amber Entomb status effect: a target held still inside a tomb of amber.
/// </summary>
internal class SE_AmberEntomb : SE_Stats
{
    /// <summary>Seconds the entomb lasts (config).</summary>
    public static float Duration => BlackForestConfig.EntombDuration.Value;
    /// <summary>Blunt damage added to the next blow on a foe caught inside, times Power (config).</summary>
    public static float ShatterBlunt => BlackForestConfig.ShatterBlunt.Value;
    /// <summary>Pierce force dealt with it (config).</summary>
    public static float ShatterPierce => BlackForestConfig.ShatterPierce.Value;
    public bool Shattered;
    /// <summary>Power of the entomb, taken from the level the effect was applied with.</summary>
    public float Power = 1f;
    /// <summary>Every AI currently entombed.</summary>
    internal static readonly HashSet<BaseAI> Frozen = new();
    private GameObject _shell;
    private BaseAI _ai;

    /// <summary>
    /// Field accessors for Character's private m_animator and m_body, resolved once and shared by
    /// every instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

    /// <summary>Registers the AI as frozen and wraps the character in the amber shell fx at a random yaw.</summary>
    public override void Setup(Character character)
    {
        base.Setup(character);
        _ai = character.GetBaseAI();
        // Frozen is shared by every entomb. It holds each AI only once, so the first Stop that
        // runs removes it.
        if (_ai != null) Frozen.Add(_ai);
        // The shell is scaled to the body height, at least 0.6, and lasts 2 s beyond the entomb.
        _shell = SpellFx.Burst("amberentomb_shell", character.transform.position,
            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
            Mathf.Max(0.6f, character.GetHeight()), Duration + 2f, character);
    }

    /// <summary>Takes a positive skill level as the power.</summary>
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        base.SetLevel(itemLevel, skillLevel);
        // A skill level of zero leaves Power at its default of 1.
        if (skillLevel > 0f) Power = skillLevel;
    }

    /// <summary>Stops the animator and cancels all but downward velocity every frame.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        var anim = AnimatorOf(m_character);
        // Speed is forced to 0 every frame, which overrides anything else that sets it during the
        // entomb.
        if (anim != null) anim.speed = 0f;
        var body = BodyOf(m_character);
        if (body != null && !body.isKinematic)
        {
            Vector3 v = body.linearVelocity;
            // Only downward speed survives, so the target can still fall or settle but not walk or
            // jump. Example: (3, -4, 1) becomes (0, -4, 0), and (3, 2, 1) becomes (0, 0, 0).
            body.linearVelocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f);
        }
    }

    /// <summary>Releases the AI, restores the animator speed, and removes the fx.</summary>
    public override void Stop()
    {
        base.Stop();
        if (_ai != null) Frozen.Remove(_ai);
        if (m_character != null)
        {
            var anim = AnimatorOf(m_character);
            // Speed is reset to 1, not to whatever it was before the entomb.
            if (anim != null) anim.speed = 1f;
        }
        BlackForestSpells.Kill(_shell); _shell = null;
    }

    /// <summary>The next blow on an entombed foe shatters the amber: the bonus joins that blow and the entomb ends.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Shatter
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var se = hit == null ? null : __instance.GetSEMan()?.GetStatusEffect(BlackForestSpells.EntombHash) as SE_AmberEntomb;
            if (se == null || se.Shattered) return;
            se.Shattered = true;
            hit.m_damage.m_blunt += ShatterBlunt * se.Power;
            hit.m_damage.m_pierce += ShatterPierce * se.Power;
            SpellFx.Burst("amberentomb_shatter", __instance.GetCenterPoint(), Quaternion.identity, 1f, 2f);
            __instance.GetSEMan().RemoveStatusEffect(BlackForestSpells.EntombHash);
        }
    }
}
