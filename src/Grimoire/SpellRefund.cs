using HarmonyLib;
using TelneNia.Spells;

namespace TelneNia.Grimoire;

// A burst pays its cost once, and four bolts should not be four chances to refund. Armed by the
// cast, consumed by the first hit it produces.
internal static class EitrRefund
{
    /// <summary>
    /// A hit more than 6 s after the cast refunds nothing.
    /// </summary>
    private const float Window = 6f;

    /// <summary>
    /// There is a single slot: a new cast replaces whatever the previous one armed.
    /// </summary>
    private static float _armedCost;
    private static float _armedUntil;
    private static bool _hooked;

    public static void Hook()
    {
        // Subscribing once keeps a repeated Hook from doubling every refund.
        if (_hooked) return;
        _hooked = true;
        SpellBook.OnCast += OnCast;
        Combat.OnSpellHit += OnHit;
    }

    private static void OnCast(Humanoid caster, Spell spell, UnityEngine.Vector3 origin)
    {
        if (caster == null || caster != Player.m_localPlayer || spell == null) return;
        // The spell's listed eitr is stored, not the amount after SpellCost.Apply.
        _armedCost = spell.Eitr;
        _armedUntil = UnityEngine.Time.time + Window;
    }

    private static void OnHit(Character caster, Character target, HitData.DamageTypes dmg,
                              Skills.SkillType skill)
    {
        if (_armedCost <= 0f || UnityEngine.Time.time > _armedUntil) return;
        // Only the local player's own hits count.
        if (caster == null || caster != Player.m_localPlayer || target == null) return;

        var amount = _armedCost;
        _armedCost = 0f; // spent before the roll: one chance per cast

        // The cast is valid because caster was just matched to the local player.
        var tier = GrimoireBook.TierOf(GrimoireBook.Equipped((Player)caster));
        if (tier == null || tier.RefundChance <= 0f) return;
        // Random.value lies in [0, 1], so a RefundChance of 0.25 pays out on about one hit in
        // four.
        if (UnityEngine.Random.value >= tier.RefundChance) return;

        // The share is clamped to 0..1, so a refund never exceeds the cost. For example, a cost of
        // 20 with a share of 0.5 returns 10.
        var back = amount * UnityEngine.Mathf.Clamp01(tier.RefundShare);
        if (back <= 0f) return;

        caster.AddEitr(back);
        caster.Message(MessageHud.MessageType.TopLeft, "$magic_refund");
    }
}

// Grimoire tiers that make a cast from one of our weapons free after a stretch out of combat.
// Dealing or taking damage, or casting, restarts the window.
internal static class FreeCast
{
    /// <summary>
    /// Starting far in the past lets the first check after load count as quiet.
    /// </summary>
    private static float _lastCombat = -9999f;

    // Dealt by the local player — a pet or bodyguard damaging something near the cast does not
    // count against it.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Dealt
    {
        /// <summary>
        /// Runs wherever Character.Damage is called with the local player as attacker.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            var p = Player.m_localPlayer;
            if (p != null && hit != null && hit.GetAttacker() == p) MarkCombat();
        }
    }

    // Damage taken by the local player counts too.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class Taken
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Hits with zero total damage do not restart the window.
            if (__instance == Player.m_localPlayer && hit != null && hit.GetTotalDamage() > 0f)
                MarkCombat();
        }
    }

    // Restarts the quiet window.
    public static void MarkCombat()
    {
        _lastCombat = UnityEngine.Time.time;
    }

    public static bool Ready(Player p)
    {
        if (p == null || p != Player.m_localPlayer) return false;
        var tier = GrimoireBook.TierOf(GrimoireBook.Equipped(p));
        // A FreeCastAfter of zero or less turns free casts off for that tier.
        return tier != null && tier.FreeCastAfter > 0f
               && UnityEngine.Time.time - _lastCombat >= tier.FreeCastAfter;
    }

    // Restart the window and say so — once per spend, not per frame.
    public static void Spend(Player p)
    {
        _lastCombat = UnityEngine.Time.time;
        // Spending also restarts the window, so the next free cast needs a fresh quiet stretch.
        p.Message(MessageHud.MessageType.TopLeft, "$magic_freecast");
    }

    // Wands and weapons that carry a spell.
    private static bool OurWeapon(ItemDrop.ItemData w)
        => w != null && (SpellBook.IsWand(w)
                         || SpellBook.ForWeapon(w, false) != null
                         || SpellBook.ForWeapon(w, true) != null);

    // A ready cast from one of our weapons costs no eitr.
    [HarmonyPatch]
    private static class FreeWeaponCast
    {
        // Only the overload taking (Character, ItemDrop.ItemData).
        private static System.Reflection.MethodBase Target() => AccessTools.Method(typeof(Attack),
            "GetAttackEitr", new System.Type[] { typeof(Character), typeof(ItemDrop.ItemData) });

        private static bool Prepare() => Target() != null;

        private static System.Reflection.MethodBase TargetMethod() => Target();

        private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
        {
            // Attacks that already cost nothing are left alone. Ready limits this to the local
            // player.
            if (__result <= 0f || !OurWeapon(weapon) || !Ready(character as Player)) return;
            __result = 0f;
        }
    }

    // A started attack with one of our weapons spends the free cast if it was ready, and always
    // restarts the window.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class SpendOnCast
    {
        // Ready() depends on _lastCombat; capture it before the cast can restart the clock.
        private static void Prefix(Humanoid __instance, out bool __state)
        {
            // Evaluated before StartAttack runs, while Ready still sees the old _lastCombat.
            __state = __instance == Player.m_localPlayer && OurWeapon(__instance.GetCurrentWeapon()) &&
                Ready(__instance as Player);
        }
        private static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            // A refused attack spends nothing and leaves the window as it was.
            if (!__result || __instance != Player.m_localPlayer ||
                !OurWeapon(__instance.GetCurrentWeapon())) return;
            if (__state) Spend((Player)__instance);
            MarkCombat();
        }
    }
}
