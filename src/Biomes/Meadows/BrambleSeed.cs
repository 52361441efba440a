using System.Linq;
using UnityEngine;
using TelneNia.Fx;
using TelneNia.Spells;

namespace TelneNia.Biomes.Meadows
{
    /// <summary>
    /// Thrown bramble dart: a seed that sticks in the target it lands next to (or stays where it lands), then bursts
    /// into a cloud of thorns a moment later. The owning instance runs the burst; everyone else just sees the seed.
    /// Slash + pierce + bleed on the burst.
    /// </summary>
    internal class BrambleSeed : MonoBehaviour, IProjectile
    {
        private ZNetView _nview;
        private Character _owner;
        private float _t;
        private Transform _target;
        private Vector3 _offset;
        private bool _resolved;
        private bool _burst;

        public static float Fuse
        {
            get
            {
                return MeadowsConfig.DartFuse.Value;
            }
        }

        public static float Radius
        {
            get
            {
                return MeadowsConfig.DartRadius.Value;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            _owner = owner;
            // The damage factor as for every spell, so the burst lands as the tooltip shows it.
            _power = SpellBook.PowerFor(owner, Skills.SkillType.ElementalMagic, item) * Balance.DamageFactor(SpellStats.DartId);

            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            // Did we spawn already pressed into something? Latch onto it.
            Character target = null;
            // Latch onto the character whose surface is nearest the spawn point, if any is close
            // enough.
            float best = 1.6f;

            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == owner || candidate.IsDead()) { continue; }

                float d = Vector3.Distance(candidate.GetCenterPoint(), transform.position);
                float reach = Mathf.Max(0.6f, candidate.GetRadius() + 0.6f);
                // The score is the gap from the candidate's surface (d - reach). Only gaps under
                // 0.6 m qualify, and the smallest gap wins. A radius of 0.5 gives reach 1.1, so
                // that character's center must be closer than 1.7 m.
                if (d < reach + 0.6f && d < best + reach)
                {
                    best = d - reach;
                    target = candidate;
                }
            }

            if (target != null)
            {
                ZNetView tv = target.GetComponent<ZNetView>();
                if (tv != null && tv.IsValid())
                {
                    // Target and offset go in the ZDO so every peer finds the same target and pins
                    // the seed at the same spot on it.
                    _nview.GetZDO().Set("tgt", tv.GetZDO().m_uid);
                    _nview.GetZDO().Set("off", transform.position - target.transform.position);
                }
            }
        }

        /// <summary>The dart has no tooltip of its own.</summary>
        public string GetTooltipString(int itemQuality)
        {
            return "";
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            _t += Time.deltaTime;

            // Everyone (server included) follows the stuck target once it resolves, so the seed rides its target
            // instead of sitting where it was thrown.
            if (!_resolved)
            {
                ZDOID tid = _nview.GetZDO().GetZDOID("tgt");

                if (tid != ZDOID.None && ZNetScene.instance != null)
                {
                    GameObject go = ZNetScene.instance.FindInstance(tid);

                    if (go != null)
                    {
                        _target = go.transform;
                        _offset = _nview.GetZDO().GetVec3("off", Vector3.zero);
                    }
                }

                // Searching stops after 0.2 s or once the target is found. If the target hasn't
                // appeared by then, the seed stays where it is.
                _resolved = _t > 0.2f || _target != null;
            }

            // Unity's null check also turns false once the target is destroyed, so the seed then
            // stays at its last position.
            if (_target != null)
            {
                transform.position = _target.position + _offset;
            }

            // Only the owner bursts, so the damage is dealt once. _burst stops a second burst
            // before the destroy takes effect.
            if (_nview.IsOwner() && !_burst && _t >= Fuse)
            {
                Burst();
            }
        }


        private void Burst()
        {
            _burst = true;
            Vector3 pos = transform.position;

            foreach (Character foe in Combat.FoesNear(_owner, pos, Radius))
            {
                HitData.DamageTypes dmg = new HitData.DamageTypes();
                dmg.m_slash = MeadowsConfig.DartSlash.Value * _power;
                dmg.m_pierce = MeadowsConfig.DartBurstPierce.Value * _power;

                Combat.Hit(_owner, foe, dmg, foe.GetCenterPoint(), foe.GetCenterPoint() - pos, 5f, 0.6f, Skills.SkillType.ElementalMagic);
                // Every foe the burst hits also gets Bleed.
                foe.GetSEMan().AddStatusEffect(Meadows.Bleed.NameHash(), true, 0, 0f, -1);
            }

            SpellFx.Burst("brambledart_burst", pos, Quaternion.identity, 1f, -1f);
            ZNetScene.instance.Destroy(gameObject);
        }

        private float _power = 1f;
    }
}
