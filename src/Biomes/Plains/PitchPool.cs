using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TelneNia.Biomes.Swamp;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;

namespace TelneNia.Biomes.Plains
{
    /// <summary>
    /// The pitch pool — sticky and slow: it holds whoever stands in it. Fire
    /// that reaches it sets it burning for a while, and then it burns every man
    /// in it as well.
    ///
    /// Synced as a radius and a burning flag. Only the owner deals its damage;
    /// any client that sees fire inside it can ask for it to be lit.
    /// </summary>
    internal class PitchPool : MonoBehaviour
    {
        private const string BurnKey = "burning";
        private const string RadiusKey = "radius";

        private ZNetView _nview;
        private Character _caster;
        private float _power = 1f;
        /// <summary>
        /// Used until Init or the ZDO supplies the real radius.
        /// </summary>
        private float _radius = 3.5f;
        private float _age;
        private float _endAt;
        private float _nextTick;
        private bool _active;
        private bool _ended;
        private bool _shownBurning;
        private GameObject _look;

        // Every live pool, so a fire elsewhere can find this one from a static
        // hook.
        internal static readonly List<PitchPool> Live = new List<PitchPool>();
        private static int _burningHash;
        private float _nextWatch;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // The RPC is registered only when the view has a ZDO.
            if (_nview != null && _nview.GetZDO() != null)
                _nview.Register("MagicPitchIgnite", new System.Action<long>(RPC_Ignite));
            Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        public void Init(Character caster, float power)
        {
            _caster = caster;
            _power = power;
            _active = true;
            _radius = PlainsConfig.PoolRadius.Value;
            // _endAt is measured on the pool's own _age clock. Ignite moves it to age plus
            // BurnDuration, which can shorten or lengthen the pool's life.
            _endAt = PlainsConfig.PoolDuration.Value;

            if (_nview != null && _nview.IsValid())
                _nview.GetZDO().Set(RadiusKey, _radius);
        }

        public float Radius
        {
            // Reads the owner's radius from the ZDO, so every client sizes the pool the same way.
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(RadiusKey, _radius) : _radius; }
        }

        public bool Burning
        {
            // Reads false whenever the view is missing or invalid.
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(BurnKey, false); }
        }

        /// <summary>
        /// Somewhere in the pool. Fair about height — it is wet ground, and a
        /// man on a crate above it is not in it.
        /// </summary>
        public bool Contains(Vector3 p)
        {
            Vector3 d = p - transform.position;
            // Height is checked first, from 1.5 m below the centre to 3 m above, then flat
            // distance. With a radius of 3.5, a point 3 m out and 2 m up is inside.
            if (d.y < -1.5f || d.y > 3f) return false;
            d.y = 0f;
            return d.magnitude <= Radius;
        }

        private void Start()
        {
            Show(false);
        }

        private void Show(bool burning)
        {
            if (_look != null)
                Object.Destroy(_look);

            string bundle = burning ? "pitchgeyser_burning" : "pitchgeyser_pool";
            // The look scales with the radius, so a radius of 3.5 gives a scale of about 1.17.
            _look = SpellFx.BuildLocal(bundle, transform, Radius / 3f);

            if (Bundles.Get<GameObject>("vfx_" + bundle) == null)
            {
                // A burning pool lights differently from a still one, so the
                // two can be told apart.
                Placeholder.AddLight(_look.transform, burning
                    ? new Color(1f, 0.5f, 0.15f) : Plains.SunGlow,
                    burning ? 7f : 2.5f, burning ? 2f : 0.35f, new Vector3(0f, 0.4f, 0f));
            }
        }

        /// <summary>
        /// Local, and that is the point: the burn comes from whoever saw fire
        /// reach it, but every screen has to see the pool go up together. The
        /// owner's flag is the truth; anyone else only asks for it.
        /// </summary>
        public void RequestIgnite()
        {
            // Does nothing if the shared flag already says burning.
            if (_nview == null || !_nview.IsValid() || Burning)
                return;

            if (_nview.IsOwner())
                Ignite();
            else
                _nview.InvokeRPC("MagicPitchIgnite");
        }

        private void RPC_Ignite(long sender)
        {
            // Requests that reach a non-owner are ignored.
            if (_nview != null && _nview.IsOwner())
                Ignite();
        }

        private void Ignite()
        {
            // An ended pool can't catch, and a repeated request can't relight or extend the burn.
            if (Burning || _ended)
                return;

            _nview.GetZDO().Set(BurnKey, true);
            _endAt = _age + PlainsConfig.BurnDuration.Value;
            // The first burn tick lands on the next owner update.
            _nextTick = _age;

            SpellFx.Burst("pitchgeyser_ignite", transform.position, transform.rotation, Radius / 3f, 2f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;

            if (_nview == null || !_nview.IsValid())
                return;

            bool burning = Burning;
            // Every client rebuilds the look only when the shared flag changes.
            if (burning != _shownBurning)
            {
                _shownBurning = burning;
                Show(burning);
            }

            // Nothing self-ignites; the fire has to reach it. Checked by
            // position, so it works on whoever's client is running the pool.
            if (!burning)
                WatchForFire();

            // Lifetime, slowing and damage happen only on the owner.
            if (!_nview.IsOwner())
                return;

            // A pool that never got Init here is ended after 3 s.
            if (!_active)
            {
                if (_age > 3f)
                    End();
                return;
            }

            if (_age >= _endAt)
            {
                End();
                return;
            }

            if (_age < _nextTick)
                return;
            // A burning pool ticks at BurnTick. A still one refreshes the slow every 0.4 s.
            _nextTick = _age + (burning ? PlainsConfig.BurnTick.Value : 0.4f);

            float r = Radius;
            // A wide first pass, raised 1 m and 2.5 m past the radius. Contains then does the
            // exact test.
            foreach (Character foe in Combat.FoesNear(_caster, transform.position + Vector3.up, r + 2.5f))
            {
                if (!Contains(foe.transform.position))
                    continue;

                // Slowed while in it; every tick refreshes it.
                PlainsSpells.Afflict(foe, PlainsSpells.PoolSlowHash);

                // While it burns, it deals fire damage too.
                if (burning)
                {
                    var dmg = new HitData.DamageTypes { m_fire = PlainsConfig.BurnFire.Value * _power };
                    Combat.Hit(_caster, foe, dmg, foe.GetCenterPoint(), Vector3.up, 0f, 0.2f,
                        Skills.SkillType.ElementalMagic);
                }
            }
        }

        /// <summary>
        /// Fire that reaches it puts it up.
        /// </summary>
        private void WatchForFire()
        {
            if (_age < _nextWatch)
                return;
            // Checked four times a second, not every frame.
            _nextWatch = _age + 0.25f;

            // The hash is computed once and shared by all pools.
            if (_burningHash == 0)
                _burningHash = "Burning".GetStableHashCode();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null)
                    continue;

                if (!Contains(c.transform.position))
                    continue;

                // Any character standing in the pool with the Burning effect sets it off, the
                // caster included.
                if (c.GetSEMan()?.HaveStatusEffect(_burningHash) == true)
                {
                    RequestIgnite();
                    return;
                }
            }
        }

        private void End()
        {
            if (_ended)
                return;
            _ended = true;
            ZNetScene.instance.Destroy(gameObject);
        }

        internal static void FireAt(Vector3 p)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                PitchPool pool = Live[i];
                if (pool != null && !pool.Burning && pool.Contains(p))
                    pool.RequestIgnite();
            }
        }

        // Damage dealt by fire is fire damage, whoever caused the fire.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class FireHits
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // This runs on every Character.Damage, so it leaves early when there are no pools
                // or no fire damage.
                if (Live.Count == 0 || hit == null || __instance == null || hit.m_damage.m_fire <= 0f)
                    return;

                // The damaged character's position is tested, not the hit point.
                FireAt(__instance.transform.position);
            }
        }

        // Arrows, bolts and the like do not go through Character.Damage.
        [HarmonyPatch]
        private static class FireProjectiles
        {
            /// <summary>
            /// The projectile's damage field is read by reflection.
            /// </summary>
            private static readonly System.Reflection.FieldInfo Damage =
                AccessTools.Field(typeof(Projectile), "m_damage");

            private static System.Reflection.MethodBase Target()
            {
                return Swamp.Swamp.SafeMethod(typeof(Projectile), "OnHit");
            }

            private static bool Prepare()
            {
                // When either the method or the field is missing, Prepare returns false and
                // Harmony skips this patch.
                return Target() != null && Damage != null;
            }

            private static System.Reflection.MethodBase TargetMethod()
            {
                return Target();
            }

            private static void Prefix(Projectile __instance)
            {
                if (Live.Count == 0 || __instance == null)
                    return;
                object dmg = Damage.GetValue(__instance);
                // The field value comes back boxed, so its type is checked before the fire amount
                // is read.
                if (!(dmg is HitData.DamageTypes d) || d.m_fire <= 0f)
                    return;
                // Tested at the projectile's position when the hit is processed.
                FireAt(__instance.transform.position);
            }
        }

        [HarmonyPatch]
        private static class FireAreas
        {
            private static System.Reflection.MethodBase Target()
            {
                return Swamp.Swamp.SafeMethod(typeof(Aoe), "Awake");
            }

            private static bool Prepare()
            {
                return Target() != null;
            }

            private static System.Reflection.MethodBase TargetMethod()
            {
                return Target();
            }

            private static void Postfix(Aoe __instance)
            {
                // Tested once, at the area's spawn position, using its configured fire damage.
                if (Live.Count == 0 || __instance == null || __instance.m_damage.m_fire <= 0f)
                    return;
                FireAt(__instance.transform.position);
            }
        }
    }
}
