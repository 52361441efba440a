using UnityEngine;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;

namespace TelneNia.Biomes.Plains
{
    /// <summary>
    /// One of the Needle Volley's needles — a real projectile: it has a
    /// speed and a range, and it dies on whatever it reaches first. There is no
    /// ray; the bolt is somewhere on its way at every moment, so you can see it
    /// coming and it can still miss.
    ///
    /// Only the owner steers and checks it.
    /// </summary>
    internal class NeedleBolt : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _caster;
        private Vector3 _dir;
        private float _power = 1f;

        private float _age;
        private float _flown;
        private bool _active;
        private bool _done;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        public void Init(Character caster, float power, Vector3 dir)
        {
            _caster = caster;
            _power = power;
            _dir = dir.normalized;
            _active = true;
            transform.rotation = Quaternion.LookRotation(_dir);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;

            // Only the owner moves, checks and destroys the bolt. Other clients just count its
            // age.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            // A bolt that never got Init has no caster or direction, so the owner removes it after
            // 2 s.
            if (!_active)
            {
                if (_age > 2f)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            if (_done)
                return;

            // The bolt ends without a hit once its caster is gone or it has flown its full range.
            if (_caster == null || _flown >= PlainsConfig.NeedleRange.Value)
            {
                Finish();
                return;
            }

            Vector3 from = transform.position;
            float step = PlainsConfig.NeedleSpeed.Value * dt;
            Vector3 to = from + _dir * step;

            // It moves in steps, and a step can jump over a man standing in the
            // way — so look for whoever its path crosses before moving.
            Character struck = null;
            float nearest = float.MaxValue;

            // The search sphere sits at the midpoint of this step and reaches half a step plus 4
            // m, which leaves room for wide bodies.
            foreach (Character foe in Combat.FoesNear(_caster, from + _dir * (step * 0.5f), step * 0.5f + 4f))
            {
                // A foe counts only if the path passes within its body radius plus 0.15 m.
                if (PlainsSpells.BodyDistance(foe, from, to) > foe.GetRadius() + 0.15f)
                    continue;

                // Of all foes the path touches, the one whose centre is furthest back along the
                // flight line is struck first.
                float along = Vector3.Dot(foe.GetCenterPoint() - from, _dir);
                if (along < nearest)
                {
                    nearest = along;
                    struck = foe;
                }
            }

            // And the ground and walls, for whatever comes first.
            if (Physics.SphereCast(from, 0.06f, _dir, out RaycastHit hit, step, BlackForest.BlackForestSpells.SolidMask) &&
                (struck == null || hit.distance < nearest))
            {
                transform.position = hit.point;
                SpellFx.Burst("needlevolley_hit", hit.point, Quaternion.LookRotation(_dir));
                Finish();
                return;
            }

            if (struck != null)
            {
                Hit(struck);
                return;
            }

            transform.position = to;
            // Range is used up only by free steps.
            _flown += step;
        }

        private void Hit(Character foe)
        {
            Vector3 point = foe.GetCenterPoint();

            var dmg = new HitData.DamageTypes
            {
                m_pierce = PlainsConfig.NeedlePierce.Value * _power,
                m_poison = PlainsConfig.NeedlePoison.Value * _power
            };
            Combat.Hit(_caster, foe, dmg, point, _dir, 2f, 0.3f, Skills.SkillType.ElementalMagic);

            SpellFx.Burst("needlevolley_hit", point, Quaternion.LookRotation(_dir));
            // Every landed needle adds a stack, which may set off the burst.
            Pierced.Add(_caster, foe, _power);

            Finish();
        }

        private void Finish()
        {
            // Guards against destroying the same object twice.
            if (_done)
                return;
            _done = true;
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
