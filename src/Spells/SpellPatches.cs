using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelneNia.Spells;

/// <summary>
/// Casting: every spell weapon's attack is of type None and carries no projectile, so the bound
/// spell is cast where such an attack fires. The Grimoire casts through Cast directly.
/// </summary>
[HarmonyPatch]
internal static class SpellPatches
{
    /// <summary>
    /// Builds the context, raises SpellBook.OnCast, runs the spell and raises its skill. The
    /// Grimoire has already paid and started the cooldown. False when the spell failed.
    /// </summary>
    public static bool Cast(Spell spell, Humanoid caster, ItemDrop.ItemData weapon, Vector3 origin, Vector3 dir, bool fromGrimoire)
    {
        if (spell == null || caster == null) return false;
        Vector3 aim = dir.sqrMagnitude > 0.000001f ? dir.normalized : caster.transform.forward;
        var ctx = new CastContext
        {
            Caster = caster,
            Origin = origin,
            Aim = aim,
            FlatAim = Flat(aim, caster),
            // The damage factor goes in here, so the number the tooltip shows is the one that lands.
            Power = SpellBook.PowerFor(caster, spell.Skill, weapon) * Balance.DamageFactor(spell.Id),
        };
        // Raised first: the refund and Packbound arm on the cast, and its hits may land at once.
        SpellBook.RaiseCast(caster, spell, origin);
        try { spell.Cast(ctx); }
        catch (Exception e)
        {
            Log.ErrorOnce("cast:" + spell.Id, "casting " + spell.Id + " failed: " + e);
            return false;
        }
        caster.RaiseSkill(spell.Skill, 1f);
        Log.Verbose(string.Format("cast {0} from the {1}, power {2:0.##}", spell.Id, fromGrimoire ? "Grimoire" : "weapon", ctx.Power));
        return true;
    }

    /// <summary>The horizontal unit of the aim, or of the caster's facing when the aim is vertical.</summary>
    private static Vector3 Flat(Vector3 aim, Humanoid caster)
    {
        Vector3 f = new Vector3(aim.x, 0f, aim.z);
        if (f.sqrMagnitude < 0.0001f) f = new Vector3(caster.transform.forward.x, 0f, caster.transform.forward.z);
        return f.sqrMagnitude < 0.0001f ? Vector3.forward : f.normalized;
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static class WeaponCast
    {
        private static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        // WeaponTipPatches moves this point to the wand tip and aims from there.
        private static readonly MethodInfo SpawnPointMethod = AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint");

        private static bool SpawnPoint(Attack attack, out Vector3 origin, out Vector3 dir)
        {
            origin = dir = Vector3.zero;
            if (SpawnPointMethod == null) return false;
            try
            {
                object[] args = { Vector3.zero, Vector3.zero };
                SpawnPointMethod.Invoke(attack, args);
                origin = (Vector3)args[0];
                dir = (Vector3)args[1];
                return true;
            }
            catch (Exception e) { Log.WarnOnce("hook:spawnpoint", "spell origin: " + e.Message); return false; }
        }

        private static void Postfix(Attack __instance)
        {
            try
            {
                if (__instance.m_attackType != Attack.AttackType.None) return;
                Humanoid caster = WeaponTipPatches.AttackCharacter(__instance);
                ItemDrop.ItemData weapon = WeaponTipPatches.AttackWeapon(__instance);
                if (caster == null || weapon == null) return;
                Spell spell = SpellBook.ForWeapon(weapon, IsSecondary(caster));
                if (spell == null) return;

                if (!SpawnPoint(__instance, out Vector3 origin, out Vector3 dir))
                {
                    // The Grimoire's own fallback: ahead of and above the body centre.
                    origin = caster.GetCenterPoint() + caster.transform.forward * 0.6f + Vector3.up * 0.35f;
                    dir = caster.GetAimDir(origin);
                }
                Cast(spell, caster, weapon, origin, dir, false);
            }
            catch (Exception e) { Log.WarnOnce("hook:cast", "weapon cast: " + e.Message); }
        }
    }
}
