using HarmonyLib;
using UnityEngine;

namespace TelneNia.Spells;

// Magic leaves the *end* of a weapon, not the player. Every projectile reads its origin through
// Attack.GetProjectileSpawnPoint, so a spell fired from a marked weapon starts at the marker
// instead of spawning inside the body.
internal static class WeaponTip
{
    // Child of the weapon's attach transform: turns with the wand.
    public const string MarkerName = "MagicTip";

    // The longest rod a wand needs. Also the guard: a stale position far from the caster is
    // ignored rather than firing a spell out of somewhere else.
    private const float MaxReach = 3f;

    // Idempotent: an existing marker is reused and only moved.
    public static void Mark(Transform attach, Vector3 local)
    {
        // Without an attach transform there is nothing to mark.
        if (attach == null) return;
        var tip = attach.Find(MarkerName);
        if (tip == null)
        {
            // The new marker takes the weapon's layer so it sits on the same layer as the model it
            // belongs to.
            tip = new GameObject(MarkerName).transform;
            tip.gameObject.layer = attach.gameObject.layer;
            // False keeps local values, so the localPosition set below is relative to the attach
            // transform.
            tip.SetParent(attach, false);
        }
        tip.localPosition = local;
        // Rotation is reset on reuse as well, so repeated marking always gives the same pose.
        tip.localRotation = Quaternion.identity;
    }

    // False unless the caster holds a weapon with an active marker near them. The right hand is
    // looked at first, then the left.
    public static bool TryGet(Character caster, out Vector3 tip)
    {
        tip = Vector3.zero;
        if (caster == null) return false;

        var vis = caster.GetComponent<VisEquipment>();
        if (vis == null) return false;

        var marker = Find(RightItem(vis)) ?? Find(LeftItem(vis));
        // A marker that is inactive in the hierarchy is refused even when found.
        if (marker == null || !marker.gameObject.activeInHierarchy) return false;

        tip = marker.position;
        // Squared distances avoid a square root: a 3 m reach compares against 9.
        return (tip - caster.GetCenterPoint()).sqrMagnitude < MaxReach * MaxReach;
    }

    private static Transform Find(GameObject item)
    {
        if (item == null) return null;
        // A direct child is the cheap case and is tried before the full search.
        var direct = item.transform.Find(MarkerName);
        if (direct != null) return direct;

        // A model can group its meshes under intermediate parents, so a marker's depth is not
        // part of the contract.
        foreach (var t in item.GetComponentsInChildren<Transform>(true))
        {
            // The search includes inactive children; TryGet then rejects an inactive match. The
            // first match by name wins.
            if (t.name == MarkerName) return t;
        }
        return null;
    }

    /// <summary>
    /// Reads the private field by name, so the name must match the engine's field.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftItem =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
}

// Every magic projectile reads its origin through Attack.GetProjectileSpawnPoint, so this one
// postfix repositions custom magic without another call site. Gated to magic weapons: a vanilla
// launcher firing while a wand happens to be in the other hand is untouched.
[HarmonyPatch]
internal static class WeaponTipPatches
{
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    [HarmonyPostfix]
    private static void FromTip(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
    {
        try
        {
            var caster = AttackCharacter(__instance);
            // AI attacks and attacks that fire along character facing keep the engine's origin.
            if (caster == null || AttackAI(__instance) != null || __instance.m_useCharacterFacing) return;

            // The attack already resolved which of the two weapons it is swinging.
            if (!SpellBook.IsMagicWeapon(AttackWeapon(__instance))) return;
            if (!WeaponTip.TryGet(caster, out var tip)) return;

            // The aim is recomputed from the tip so the spell still heads where the caster aims
            // instead of running parallel to the old line.
            spawnPoint = tip;
            aimDir = caster.GetAimDir(tip);
        }
        catch (System.Exception ex) { Log.WarnOnce("hook:tip", "weapon tip: " + ex.Message); }
    }

    internal static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    internal static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly AccessTools.FieldRef<Attack, BaseAI> AttackAI =
        AccessTools.FieldRefAccess<Attack, BaseAI>("m_baseAI");
}
