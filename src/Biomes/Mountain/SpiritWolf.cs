/*
 * A networked wolf that, on its owning client, moves each frame along a fixed direction at
 * HowlSpeed and bites each foe near its path at most once. It ends when it meets a solid obstacle
 * ahead, a rise of more than 1.4 in one step, a missing caster, HowlBites bites or HowlRange of
 * distance. Ending plays a fade and network-destroys it. The bite count is mirrored in the ZDO so
 * every client plays SpiritWolfLook's Lunge when it rises. Init must follow spawning; without it
 * the wolf is destroyed after 2 seconds.
 */
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>A spectral wolf that runs a line, biting foes it passes.</summary>
    internal class SpiritWolf : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _caster;
        private float _power = 1f;
        private Vector3 _dir;
        private float _age;
        private float _run;
        private int _bites;
        /// <summary>
        /// Foes already bitten, tracked only on the owner, so each foe is hit at most once per run.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Character> _bitten =
            new System.Collections.Generic.HashSet<Character>();
        private bool _active;
        private bool _ended;
        /// <summary>
        /// This client's last seen ZDO bite count. If several bites arrive in one frame, only one
        /// lunge plays.
        /// </summary>
        private int _seenBites;
        private SpiritWolfLook _look;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        public void Init(Character caster, float power, Vector3 dir)
        {
            _caster = caster;
            _power = power;
            _dir = dir;
            _active = true;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;

            if (_nview != null && _nview.IsValid())
            {
                int bites = _nview.GetZDO().GetInt("bites", 0);
                if (bites > _seenBites)
                {
                    _seenBites = bites;
                    if (_look == null) _look = GetComponent<SpiritWolfLook>();
                    if (_look != null) _look.Lunge();
                }
            }

            // Movement and biting happen only on the owner.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            if (!_active)
            {
                if (_age > 2f) ZNetScene.instance.Destroy(gameObject);
                return;
            }

            if (_ended) return;
            if (_caster == null)
            {
                End();
                return;
            }

            float step = MountainConfig.HowlSpeed.Value * dt;
            Vector3 pos = transform.position;
            // A solid obstacle ahead stops the wolf dead, wherever it is.
            if (Physics.Raycast(pos + Vector3.up * 0.6f, _dir, step + 0.35f,
                    BlackForestSpells.SolidMask))
            {
                End();
                return;
            }
            Vector3 nextPos = BlackForestSpells.Floor(pos + _dir * step, 1.5f, 6f);
            // A rise of more than 1.4 in a single step, such as a ledge, ends the run; drops
            // don't.
            if (nextPos.y - pos.y > 1.4f)
            {
                End();
                return;
            }

            transform.position = nextPos;
            transform.rotation = Quaternion.LookRotation(_dir);
            _run += step;

            Bite(nextPos + Vector3.up * 0.6f);
            // Once Bite has ended the wolf, nothing more runs this frame.
            if (_ended) return;
            if (_run >= MountainConfig.HowlRange.Value) End();
        }

        /// <summary>
        /// A foe is bitten when its centre lies horizontally within the bite radius plus its own
        /// radius of the wolf's 0.6-high point, and its feet are within 3 of the wolf's ground
        /// height. For example, a radius of 1 and a foe radius of 0.5 allow 1.5.
        /// </summary>
        private void Bite(Vector3 at)
        {
            float r = MountainConfig.HowlBiteRadius.Value;
            foreach (Character foe in Spells.Combat.FoesNear(_caster, at, r + 3f))
            {
                if (_bitten.Contains(foe)) continue;
                Vector3 toFoe = foe.GetCenterPoint() - at;
                // Only bite what the wolf is running through, not what stands above it.
                float climb = Mathf.Abs(foe.transform.position.y - (at.y - 0.6f));
                toFoe.y = 0f;
                if (toFoe.magnitude > r + foe.GetRadius()) continue;
                if (climb > 3f) continue;

                _bitten.Add(foe);
                Vector3 hitPoint = foe.GetCenterPoint();

                HitData.DamageTypes dmg = new HitData.DamageTypes();
                dmg.m_slash = MountainConfig.HowlSlash.Value * _power;
                dmg.m_pierce = MountainConfig.HowlPierce.Value * _power;
                Spells.Combat.Hit(_caster, foe, dmg, hitPoint, _dir + Vector3.up * 0.15f,
                    MountainConfig.HowlPush.Value, MountainConfig.HowlStagger.Value,
                    Skills.SkillType.BloodMagic);
                SpellFx.Burst("spirithowl_bite", hitPoint, Quaternion.LookRotation(_dir), 1f, 1.2f);

                _bites++;
                // Written after each bite so every client can play the lunge.
                if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set("bites", _bites);
                // Ends in the middle of the loop, so remaining foes in this frame are left
                // unbitten.
                if (_bites >= MountainConfig.HowlBites.Value)
                {
                    End();
                    return;
                }
            }
        }

        /// <summary>
        /// A second call does nothing. The fade plays at the wolf's current spot before the network
        /// destroy.
        /// </summary>
        private void End()
        {
            if (_ended) return;
            _ended = true;
            SpellFx.Burst("spirithowl_fade", transform.position, transform.rotation, 1f, 2f);
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
