using System;
using HarmonyLib;
using TelneNia.Controls;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Mistlands
{
    // MISTWALK: HOLD the cast to charge the leap. The target distance scales with how long the
    // cast was held, and a marker shows where the leap will land while charging.
    [HarmonyPatch]
    internal static class MistwalkCharge
    {
        private static readonly AccessTools.FieldRef<Character, bool> AttackHold = AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
        private static readonly AccessTools.FieldRef<Character, bool> SecondaryHold = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");

        /// <summary>
        /// _pending holds the charge fraction of the last release; -1 means none is stored.
        /// Distance maps any negative charge to the minimum distance.
        /// </summary>
        private static bool _charging;
        private static bool _releasing;
        private static float _startedAt;
        private static float _pending = -1f;
        private static float _pendingAt;
        private static ItemDrop.ItemData _weapon;
        private static GameObject _marker;
        private static int _wallMask;

        private static int WallMask
        {
            // Looked up on first use and cached; 0 stands for not looked up yet.
            get { return _wallMask == 0 ? (_wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle")) : _wallMask; }
        }

        public static bool Charging { get { return _charging; } }
        /// <summary>
        /// The charge time is floored at 0.05 s so the division is never by zero. With a 2 s charge
        /// time, holding 1.5 s gives 0.75, and holding 3 s clamps to 1.
        /// </summary>
        private static float Fraction { get { return Mathf.Clamp01((Time.time - _startedAt) / Mathf.Max(0.05f, MistlandsConfig.WalkChargeTime.Value)); } }

        // Read once on the release cast. Late reads fall back to the spell's own distance, so no
        // one else can collect a charge that is not theirs.
        public static float Take(Character caster)
        {
            if (caster == null || caster != Player.m_localPlayer) return -1f;
            // A charge older than 3 s is ignored. Reading always clears it, so a second read
            // returns -1.
            float v = Time.time - _pendingAt < 3f ? _pending : -1f;
            _pending = -1f;
            return v;
        }

        public static float Distance(float charge)
        {
            float min = MistlandsConfig.WalkDistance.Value;
            // Max is never below min, so a max set too low gives a fixed distance. With min 8, max
            // 20 and charge 0.5 the distance is 14.
            float max = Mathf.Max(min, MistlandsConfig.WalkMaxDistance.Value);
            return charge < 0f ? min : Mathf.Lerp(min, max, charge);
        }

        // Where the player is looking, not the last staff cast: a charge is aimed at the moment of
        // release, so the wind lands where the view points now.
        public static Vector3 AimDir(Character caster, Vector3 fallback)
        {
            if (caster == null || caster != Player.m_localPlayer || GameCamera.instance == null) return fallback;
            Transform cam = GameCamera.instance.transform;
            Vector3 view = cam.forward;
            RaycastHit hit;
            // Hits within 1 m of the camera are ignored, and the aim falls to a point 200 m along
            // the view.
            Vector3 point = Physics.Raycast(cam.position, view, out hit, 200f, BlackForest.BlackForestSpells.SolidMask) && hit.distance > 1f
                ? hit.point : cam.position + view * 200f;
            Vector3 aim = point - caster.transform.position;
            aim.y = 0f;
            // An aim point within 2 m of the caster gives an unreliable flat direction, so the
            // flat view direction is used instead.
            if (aim.sqrMagnitude < 4f) { aim = view; aim.y = 0f; }
            // Looking straight up or down leaves a near-zero flat vector, so the fallback is used.
            return aim.sqrMagnitude > 0.0001f ? aim.normalized : fallback;
        }

        // The longest clear run toward dir, found by sweeping the path in short steps instead of
        // one ray to full range: a cast toward a wall flings you to the wall and no farther.
        public static float Clear(Vector3 start, Vector3 dir, float dist)
        {
            const float step = 2f;
            Vector3 from = Combat.Ground(start) + Vector3.up;
            // The sweep starts at least half a metre above the caster's position; below that it is
            // lifted to one metre.
            if (from.y < start.y + 0.5f) from.y = start.y + 1f;
            for (float run = 0f; run < dist; )
            {
                // The last step is shortened so the run ends exactly at dist. For example, 7 m is
                // swept as 2, 2, 2, 1.
                float len = Mathf.Min(step, dist - run);
                // Each sample is taken on the ground, so the sweep follows slopes instead of
                // cutting through them.
                Vector3 to = Combat.Ground(start + dir * (run + len)) + Vector3.up;
                Vector3 seg = to - from;
                RaycastHit hit;
                if (Physics.SphereCast(from, 0.35f, seg.normalized, out hit, seg.magnitude, WallMask))
                    return Mathf.Max(0f, run + hit.distance * (len / Mathf.Max(0.01f, seg.magnitude)) - 0.4f);
                run += len;
                from = to;
            }
            return dist;
        }

        private static bool IsMistwalkStaff(ItemDrop.ItemData w)
        {
            return MistlandsSpells.Mistwalk != null && SpellBook.ForWeapon(w, true) == MistlandsSpells.Mistwalk;
        }

        // Hold-to-charge: a fresh press of the secondary on a Mistwalk staff enters the charge
        // instead of starting the cast. The Eitr gate is checked here, so a charge only starts
        // when the release could be paid for.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPrefix]
        private static bool StartCharge(Humanoid __instance, bool __1, ref bool __result)
        {
            // _releasing lets the release's own StartAttack reach the game unchanged.
            if (_releasing || __instance != Player.m_localPlayer) return true;
            // While charging, every other attack start is refused, primary included.
            if (_charging) { __result = false; return false; }
            // __1 is the secondary-attack flag; only secondary presses charge.
            if (!__1) return true;
            if (MistlandsConfig.WalkHoldToCharge == null || !MistlandsConfig.WalkHoldToCharge.Value) return true;
            Player p = __instance as Player;
            ItemDrop.ItemData w = __instance.GetCurrentWeapon();
            if (!IsMistwalkStaff(w)) return true;
            // In any of these states the press goes to the normal cast path and no charge starts.
            if (p.InAttack() || p.InDodge() || !p.CanMove() || p.IsStaggering() || p.InMinorAction() || p.IsAttached()) return true;
            // A cost of 0 skips the Eitr check.
            float cost = w.m_shared.m_secondaryAttack != null ? SpellCost.Apply(p, w.m_shared.m_secondaryAttack.m_attackEitr) : 0f;
            if (cost > 0f && !p.HaveEitr(cost)) return true;
            _charging = true;
            _startedAt = Time.time;
            _weapon = w;
            CastSteps.SetCharging(p, true);
            // Reporting false and skipping the original means the game sees no attack started.
            __result = false;
            return false;
        }

        // While charging, movement is slowed to the configured factor.
        [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
        [HarmonyPostfix]
        private static void ChargeSlow(Humanoid __instance, ref float __result)
        {
            if (!_charging || __instance != Player.m_localPlayer) return;
            // Min keeps any slower factor the game already set.
            __result = Mathf.Min(__result, MistlandsConfig.WalkChargeMove.Value);
        }

        // While the cast is held the marker follows the aim; on release, or after a safety
        // timeout, the charge is stored and the cast fires.
        public static void Update()
        {
            if (!_charging) { HideMarker(); return; }
            Player p = Player.m_localPlayer;
            // Any of these abandons the charge without casting and without storing a charge.
            if (p == null || p.IsDead() || p.GetCurrentWeapon() != _weapon || p.IsStaggering() || p.InDodge()
                || p.IsAttached() || p.IsTeleporting() || p.IsSwimming() || p.InPlaceMode())
            {
                Cancel(p);
                return;
            }
            // Any of the three hold sources keeps the charge going.
            bool held = SecondaryHold(p) || AttackHold(p) || (MagicPlugin.SecondaryCastKey != null && Keys.Held(MagicPlugin.SecondaryCastKey.Value));
            float f = Fraction;
            // Six seconds past a full charge the cast releases anyway, at full charge.
            if (held && Time.time - _startedAt < MistlandsConfig.WalkChargeTime.Value + 6f)
            {
                ShowMarker(p, f);
                return;
            }
            // Charging is cleared before the attack starts, or the prefix would refuse the
            // release.
            _charging = false;
            HideMarker();
            CastSteps.SetCharging(p, false);
            // The charge is stored before the attack so the cast it starts can collect it.
            _pending = f;
            _pendingAt = Time.time;
            _releasing = true;
            bool went;
            // finally clears _releasing even if StartAttack throws; otherwise every later press
            // would skip the charge.
            try { went = p.StartAttack(null, true); }
            finally { _releasing = false; }
            // A refused attack drops the stored charge, so a later cast within 3 s cannot pick it
            // up.
            if (!went) _pending = -1f;
        }

        private static void Cancel(Player p)
        {
            _charging = false;
            HideMarker();
            if (p != null) CastSteps.SetCharging(p, false);
        }

        // --- the drawn target ---

        private static void ShowMarker(Player p, float charge)
        {
            Vector3 start = p.transform.position;
            Vector3 dir = AimDir(p, p.transform.forward);
            // The distance is cut short by Clear, so the marker stops before walls.
            float dist = Clear(start, dir, Distance(charge));
            Vector3 center = Combat.Ground(start + dir * dist);
            // Built once per charge and destroyed by HideMarker.
            if (_marker == null)
            {
                _marker = new GameObject("MagicMistwalkMarker");
                SpellFx.BuildLocal("echopulse_mark", _marker.transform, 0.6f);
                Util.Placeholder.AddLight(_marker.transform, Mistlands.EitrGlow, 4f, 2f, new Vector3(0f, 0.6f, 0f));
            }
            // The 5 cm lift keeps the marker above the ground surface.
            _marker.transform.position = center + Vector3.up * 0.05f;
            _marker.transform.rotation = Quaternion.LookRotation(dir);
            Light li = _marker.GetComponentInChildren<Light>();
            // Brightness goes from 0.8 at no charge to 2.4 at full (1.6 at half). At full charge
            // it pulses by ±25%.
            if (li != null) li.intensity = Mathf.Lerp(0.8f, 2.4f, charge) * (charge >= 1f ? 1f + 0.25f * Mathf.Sin(Time.time * 12f) : 1f);
        }

        private static void HideMarker()
        {
            if (_marker == null) return;
            UnityEngine.Object.Destroy(_marker);
            _marker = null;
        }
    }
}
