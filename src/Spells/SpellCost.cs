using HarmonyLib;
using UnityEngine;

namespace TelneNia.Spells;

/// <summary>The eitr a player pays for a spell: the listed cost times the factor the Modify handlers set.</summary>
internal static class SpellCost
{
    public delegate void Modifier(Player p, ref float k);

    /// <summary>Each handler scales k, which starts at 1. Never called without a player.</summary>
    public static event Modifier Modify;

    public static float Apply(Player p, float eitr)
    {
        float k = 1f;
        if (p != null && Modify != null)
        {
            try { Modify(p, ref k); }
            catch (System.Exception e) { Log.WarnOnce("spellcost", "spell cost: " + e.Message); }
        }
        return eitr * Mathf.Max(0f, k);
    }

    // A weapon cast pays through Apply too. A ready free cast (EitrRefund's FreeWeaponCast) has
    // set 0 already or sets it after; 0 times k stays 0 either way.
    [HarmonyPatch]
    private static class WeaponCost
    {
        private static System.Reflection.MethodBase Target() => AccessTools.Method(typeof(Attack),
            "GetAttackEitr", new System.Type[] { typeof(Character), typeof(ItemDrop.ItemData) });

        private static bool Prepare() => Target() != null;

        private static System.Reflection.MethodBase TargetMethod() => Target();

        private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
        {
            if (__result <= 0f || !(character is Player p) || !SpellBook.IsMagicWeapon(weapon)) return;
            __result = Apply(p, __result);
        }
    }
}
