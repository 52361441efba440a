/*
 * Keeps a networked life-drain beam between a caster and one target. Init records both ids in the
 * ZDO and registers the object per caster. Every client resolves the caster and target from the
 * ZDO and draws the beam in LateUpdate. Only the owner runs the checks that end the tether: caster
 * or target missing or dead, break range, maximum duration, lost sight past a grace period, or the
 * button released. On each tick the owner also charges eitr, deals damage, heals the caster and
 * raises the skill. A Harmony prefix blocks the local player's StartAttack while a tether is live.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TelneNia.Controls;
using TelneNia.Fx;
using TelneNia.Spells;

namespace TelneNia.Biomes.Swamp
{
    // Leechfang wand: hold primary to keep the tether on the aimed foe. The
    // beam runs from the caster's hand to the target and follows both every
    // frame. While channeling, the wand's StartAttack is held off so it does
    // not throw a second cast.
    internal class SiphonTetherObject : MonoBehaviour
    {
        /// <summary>
        /// This is true only for a registered tether that has not ended, so a tether in its despawn
        /// frame no longer blocks attacks.
        /// </summary>
        public static bool Channeling(Character c)
        {
            return c != null && ByCaster.TryGetValue(c, out SiphonTetherObject t) && t != null && !t._ended;
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class HoldWhileChanneling
        {
            /// <summary>
            /// The priority lets this prefix run ahead of default-priority prefixes. Returning
            /// false skips the original StartAttack, and __result false reports that no attack
            /// started.
            /// </summary>
            [HarmonyPriority(900)]
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Only the local player is held back. Other humanoids, and a player with no live
                // tether, attack normally.
                if (__instance != Player.m_localPlayer || !Channeling(__instance))
                    return true;
                __result = false;
                return false;
            }
        }

        private ZNetView _nview;
        private Character _caster, _target;
        private Transform _hand;
        private float _power = 1f;
        /// <summary>
        /// _nextSkill starts at 1, so the first skill gain comes after one second. _unseen counts
        /// the seconds spent without line of sight.
        /// </summary>
        private float _age, _nextTick, _nextSkill = 1f, _unseen;
        private bool _active, _ended;
        private GameObject _beam, _drain, _heal;

        /// <summary>
        /// The registry is shared by every instance on this client, with at most one tether per
        /// caster. A newer Init overwrites an older entry.
        /// </summary>
        private static readonly Dictionary<Character, SiphonTetherObject> ByCaster =
            new Dictionary<Character, SiphonTetherObject>();

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        public void Init(Character caster, Character target, float power)
        {
            _caster = caster; _target = target; _power = power; _active = true;
            if (_nview != null && _nview.IsValid())
            {
                // The ids stored here let clients without the Init call resolve the caster and
                // target in Update.
                _nview.GetZDO().Set("caster", SwampSpells.IdOf(caster));
                _nview.GetZDO().Set("target", SwampSpells.IdOf(target));
            }
            ByCaster[caster] = this;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            if (_nview == null || !_nview.IsValid()) return;
            if (_caster == null) _caster = SwampSpells.Resolve(_nview.GetZDO().GetZDOID("caster"));
            if (_target == null) _target = SwampSpells.Resolve(_nview.GetZDO().GetZDOID("target"));
            // Non-owners stop after resolving references. LateUpdate still draws the beam for
            // them.
            if (!_nview.IsOwner()) return;
            // An owner whose instance never had Init run keeps _active false and removes the
            // object after 2 seconds.
            if (!_active)
            {
                if (_age > 2f) ZNetScene.instance.Destroy(gameObject);
                return;
            }

            bool casterMissing = _caster == null || _caster.IsDead();
            bool targetMissing = _target == null || _target.IsDead();
            if (casterMissing || targetMissing) { End(); return; }

            Vector3 eye = _caster.GetEyePoint();
            Vector3 tc = _target.GetCenterPoint();
            Vector3 link = tc - eye;
            if (link.magnitude > SwampConfig.TetherBreakRange.Value ||
                _age > SwampConfig.TetherMaxDuration.Value) { End(); return; }

            // Any frame with sight resets the counter, so only an unbroken stretch of lost sight
            // past the grace period snaps the tether.
            _unseen = SwampSpells.Sees(eye, tc) ? 0f : _unseen + dt;
            if (_unseen > SwampConfig.TetherSightGrace.Value) { End(); return; }
            // Age guard gives the cast animation time before the button-held
            // check applies.
            if (_age > SwampConfig.TetherMinDuration.Value && !Held()) { End(); return; }
            // _nextTick starts at 0, so the first tick lands on the first frame that passes all
            // checks.
            if (_age < _nextTick) return;

            float tick = SwampConfig.TetherTick.Value;
            // The next tick is scheduled from the current age, not added to the old deadline, so a
            // long frame never causes catch-up ticks. With a 0.5 s tick and 10 eitr per second,
            // each tick costs 5 eitr.
            _nextTick = _age + tick;
            float eitr = SwampConfig.TetherEitrPerSecond.Value * tick;
            // Only players pay eitr. If a player cannot pay, the tether ends before any damage
            // that tick.
            if (_caster is Player p && eitr > 0f)
            {
                if (!p.HaveEitr(eitr))
                {
                    p.Message(MessageHud.MessageType.TopLeft, "$magic_not_enough_eitr");
                    End();
                    return;
                }
                p.UseEitr(eitr);
            }

            // At 20 damage per second, a 0.5 s tick and power 1.2, the hit is 12. A heal fraction
            // of 0.3 then returns 3.6.
            float dmg = SwampConfig.TetherDamagePerSecond.Value * tick * _power;
            // The push is zero and the stagger factor is small, so the tether damages without
            // knocking the target away.
            Combat.Hit(_caster, _target, new HitData.DamageTypes { m_damage = dmg }, tc, link, 0f, 0.05f, Skills.SkillType.BloodMagic);
            float drained = dmg * SwampConfig.TetherHealFraction.Value;
            if (drained > 0f) _caster.Heal(drained, false);
            if (_age >= _nextSkill)
            {
                _nextSkill = _age + 1f;
                _caster.RaiseSkill(Skills.SkillType.BloodMagic, 0.25f);
            }
        }

        /// <summary>
        /// This reads this client's input: either attack button, or the grimoire cast key when one
        /// is configured.
        /// </summary>
        private static bool Held()
        {
            if (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"))
                return true;
            return MagicPlugin.GrimoireCastKey != null && Keys.Held(MagicPlugin.GrimoireCastKey.Value);
        }

        private void LateUpdate()
        {
            // This runs after Update, so the beam follows the positions settled for this frame.
            if (_ended || _caster == null || _target == null) return;
            if (_beam == null)
            {
                // Visuals are built on the first frame that both ends are known. On non-owners,
                // that is after the ZDO ids resolve.
                _beam = SpellFx.BuildLocal("siphontether_beam", transform, 1f);
                _drain = SpellFx.BuildLocal("siphontether_drain", _target.transform, 1f);
                _heal = SpellFx.BuildLocal("siphontether_heal", _caster.transform, 1f);
                VisEquipment vis = _caster.GetComponent<VisEquipment>();
                _hand = vis != null ? vis.m_rightHand : null;
            }

            // Without a right-hand bone, the beam starts 0.5 m in front of the caster's center.
            Vector3 start = _hand != null
                ? _hand.position
                : _caster.GetCenterPoint() + _caster.transform.forward * 0.5f;
            Vector3 end = _target.GetCenterPoint();
            Vector3 dir = end - start;
            _beam.transform.position = start;
            // A near-zero beam keeps its last rotation, since LookRotation needs a non-zero
            // direction.
            if (dir.sqrMagnitude > 1e-4f)
                _beam.transform.rotation = Quaternion.LookRotation(dir);
            // The z scale is the beam length, kept at 0.05 or more so it never collapses to zero.
            _beam.transform.localScale = new Vector3(1f, 1f, Mathf.Max(0.05f, dir.magnitude));
            if (_drain != null)
                _drain.transform.position = end;
        }

        private void End()
        {
            if (_ended) return;
            _ended = true;
            // The snap effect plays at the target, or the caster if the target is gone, or the
            // object itself.
            Vector3 at = _target != null ? _target.GetCenterPoint()
                       : _caster != null ? _caster.GetCenterPoint() : transform.position;
            SpellFx.Burst("siphontether_snap", at, Quaternion.identity, 1f, 1.2f);
            // The entry is removed only if it still points here, so a newer tether for the same
            // caster stays registered.
            if (_caster != null && ByCaster.TryGetValue(_caster, out SiphonTetherObject t) && t == this)
                ByCaster.Remove(_caster);
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// This destroys the visuals this client built and drops a stale registry entry for
        /// destructions that did not pass through End.
        /// </summary>
        private void OnDestroy()
        {
            _ended = true;
            if (_beam != null) Destroy(_beam);
            if (_drain != null) Destroy(_drain);
            if (_heal != null) Destroy(_heal);
            if (_caster != null && ByCaster.TryGetValue(_caster, out SiphonTetherObject t) && t == this)
                ByCaster.Remove(_caster);
        }
    }
}
