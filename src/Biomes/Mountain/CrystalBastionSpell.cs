/*
 * Casting places a networked crystal wall ahead of the caster, either at the configured distance
 * or just short of the first solid surface in the way. The caster's previous wall is shattered
 * first. The wall object builds its visual and a box collider in Start. On the owning client,
 * Update tracks its age and shatters it when its duration runs out or its caster is gone.
 * Shattering writes a ZDO flag so every client plays the break, deals one delayed fan of damage in
 * front of the wall, and network-destroys the object half a second later. A Harmony prefix on
 * Projectile.OnHit flashes an effect when a projectile strikes a collider inside a wall.
 */
using System.Collections.Generic;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>A crystal wall that shatters outward; one at a time per caster.</summary>
    internal class CrystalBastionSpell : Spell
    {
        /// <summary>
        /// Fixed spell stats: 35 eitr, Elemental Magic, and a 10-second grimoire cooldown. Name is
        /// the "$" form of the magic_spell_crystalbastion key registered in MountainTranslations.
        /// </summary>
        public CrystalBastionSpell()
        {
            Id = "mountain_crystalbastion";
            Name = "$magic_spell_crystalbastion";
            Eitr = 35f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 10f;
        }

        public override void Cast(CastContext ctx)
        {
            Vector3 dir = ctx.FlatAim;
            Vector3 pos = ctx.Caster.transform.position;
            SpellFx.Burst("crystalbastion_cast", pos, Quaternion.LookRotation(dir), 1f, 1.5f);

            float dist = MountainConfig.WallDistance.Value;
            if (Physics.Raycast(pos + Vector3.up, dir, out RaycastHit hit, dist,
                    BlackForestSpells.SolidMask))
            {
                // The ray starts one unit above the feet. A hit pulls the wall 0.4 short of the
                // surface but never closer than 1. For example, a hit at 3.0 gives 2.6, and a hit
                // at 1.2 gives 1.
                dist = Mathf.Max(1f, hit.distance - 0.4f);
            }
            Vector3 spot = BlackForestSpells.Floor(pos + dir * dist, 2f, 6f);
            // The old wall is shattered before the new one exists, because Init overwrites the
            // caster's ByCaster entry. After that the old wall could no longer be found.
            CrystalBastionObject.ReplaceOld(ctx.Caster);
            GameObject wall = Object.Instantiate(MountainSpells.WallPrefab, spot,
                Quaternion.LookRotation(dir));
            // Init is what activates the wall and registers the caster. A wall that never receives
            // it is shattered after 3 seconds by Update, with no front hit.
            wall.GetComponent<CrystalBastionObject>().Init(ctx.Caster, ctx.Power);
        }
    }

    /// <summary>The living wall: a flat crystal slab with a collider, a lifetime, a flare where projectiles strike it, and a shatter.</summary>
    internal class CrystalBastionObject : MonoBehaviour
    {
        /// <summary>
        /// This ZDO bool carries the shatter to every client, so walls this client doesn't own also
        /// play ShowShatter.
        /// </summary>
        private const string ShatterKey = "shattered";

        /// <summary>
        /// Holds the most recent wall for each caster and is shared by all walls in the process.
        /// Shatter and OnDestroy remove an entry only while it still points at that same wall.
        /// </summary>
        private static readonly Dictionary<Character, CrystalBastionObject> ByCaster =
            new Dictionary<Character, CrystalBastionObject>();

        private ZNetView _nview;
        private Character _caster;
        private float _power = 1f;
        private float _width = 4f;
        private float _age;
        /// <summary>
        /// Set only by Init. It gates both the duration check and the front hit.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Stays negative until the wall is shattered. After that it holds the age at which the
        /// owner destroys the object, and it also blocks a second Shatter.
        /// </summary>
        private float _goneAt = -1f;
        private bool _shownShatter;
        private bool _hitDone;
        private GameObject _wall;
        private GameObject _box;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>A second wall replaces the first rather than stacking.</summary>
        public static void ReplaceOld(Character caster)
        {
            // Does nothing when the caster is null, has no entry, or its recorded wall is already
            // destroyed. Shatter itself also returns unless this client owns the old wall.
            if (caster != null && ByCaster.TryGetValue(caster, out CrystalBastionObject old) && old != null)
                old.Shatter();
        }

        private void Start()
        {
            _width = MountainConfig.WallWidth.Value;
            _wall = SpellFx.BuildLocal("crystalbastion_wall", transform, 1f);
            // The visual is authored for a width of 4, so its x scale is width/4. For example, a
            // width of 6 gives 1.5.
            _wall.transform.localScale = new Vector3(_width / 4f, 1f, 1f);
            // When the asset bundle has no wall effect, shards cut from the vanilla Crystal mesh
            // are built instead.
            if (Bundles.Get<GameObject>("vfx_crystalbastion_wall") == null)
                BuildPlaceholder(_wall.transform);

            // The collider is its own child on the piece layer. Its centre is raised by half the
            // height so the box rests on the ground: a height of 3 gives centre y 1.5 and size
            // width × 3 × 0.6.
            _box = new GameObject("MagicBastionCollider") { layer = MountainSpells.PieceLayer };
            _box.transform.SetParent(transform, false);
            BoxCollider bc = _box.AddComponent<BoxCollider>();
            float h = MountainConfig.WallHeight.Value;
            bc.center = new Vector3(0f, h * 0.5f, 0f);
            bc.size = new Vector3(_width, h, 0.6f);
        }

        /// <summary>
        /// Copies the mesh and materials of the vanilla Crystal prefab into evenly spaced shards
        /// across the wall, then tints and lights them. It returns without building anything if the
        /// prefab or its mesh renderer can't be found.
        /// </summary>
        private void BuildPlaceholder(Transform parent)
        {
            GameObject crystal = SpellFx.Vanilla("Crystal");
            MeshFilter srcMf = crystal != null ? crystal.GetComponentInChildren<MeshFilter>(true) : null;
            MeshRenderer srcMr = srcMf != null ? srcMf.GetComponent<MeshRenderer>() : null;
            if (srcMf == null || srcMr == null) return;

            // The shard count is width/0.8 rounded, with at least 2. A width of 4 gives 5 shards
            // at x = -1.6, -0.8, 0, 0.8 and 1.6.
            int pieces = Mathf.Max(2, Mathf.RoundToInt(_width / 0.8f));
            for (int i = 0; i < pieces; i++)
            {
                GameObject shard = new GameObject("crystal" + i);
                // Positions are set under the unscaled root. Each shard is then moved under the
                // visual keeping its world pose, so the visual's width scale doesn't spread the
                // shards a second time.
                shard.transform.SetParent(transform, false);
                shard.transform.localPosition = new Vector3(
                    (i + 0.5f) / pieces * _width - _width * 0.5f, 0f, 0f);
                shard.transform.localEulerAngles = new Vector3(
                    Random.Range(-8f, 8f), Random.Range(0f, 360f), Random.Range(-8f, 8f));
                shard.transform.localScale = new Vector3(5f, 12f, 5f);
                MeshFilter mf = shard.AddComponent<MeshFilter>();
                mf.sharedMesh = srcMf.sharedMesh;
                MeshRenderer mr = shard.AddComponent<MeshRenderer>();
                mr.sharedMaterials = srcMr.sharedMaterials;
                shard.transform.SetParent(parent, true);
            }
            Placeholder.Tint(parent, Mountain.ShardColor, Mountain.SkyGlow, 1.2f);
            Placeholder.AddLight(parent, Mountain.SkyGlow, 5f, 1f, new Vector3(0f, 1.2f, 0f));
        }

        /// <summary>
        /// Stores the caster and power and marks the wall active. The caster id goes into the ZDO
        /// only when the view is valid. This wall then replaces any entry for the caster. _caster
        /// is set only on the client that calls Init.
        /// </summary>
        public void Init(Character caster, float power)
        {
            _caster = caster;
            _power = power;
            _active = true;
            if (_nview != null && _nview.IsValid())
            {
                _nview.GetZDO().Set("caster", MountainSpells.IdOf(caster));
            }
            ByCaster[caster] = this;
        }

        /// <summary>
        /// Every client checks the shatter flag so remote walls break visually, but only the owner
        /// runs the timers. The timers are checked in order: a pending removal first, then the
        /// 3-second limit for an uninitialised wall, then the duration or a lost caster.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;

            if (_nview != null && _nview.IsValid() && !_shownShatter &&
                _nview.GetZDO().GetBool(ShatterKey, false))
                ShowShatter();

            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            if (_goneAt > 0f)
            {
                // For example, a wall shattered at age 4.2 is destroyed on the first frame its age
                // reaches 4.7.
                if (_age >= _goneAt) ZNetScene.instance.Destroy(gameObject);
                return;
            }
            if (!_active)
            {
                if (_age > 3f) Shatter();
                return;
            }
            if (_age >= MountainConfig.WallDuration.Value || _caster == null) Shatter();
        }

        /// <summary>Blow up: show the break, hit what stands in front, remove for real shortly after.</summary>
        public void Shatter()
        {
            // Runs only on the owner and only once, because _goneAt is always positive after the
            // first call.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _goneAt > 0f) return;
            // The flag is written before the local effect so that other clients mirror the break.
            _nview.GetZDO().Set(ShatterKey, true);
            _goneAt = _age + 0.5f;
            ShowShatter();
            // The damage fan runs at most once and only for an initialised wall.
            if (!_hitDone && _active)
            {
                _hitDone = true;
                HitFront();
            }
            // The guard keeps a newer wall's registration for the same caster intact.
            if (_caster != null && ByCaster.TryGetValue(_caster, out CrystalBastionObject cur) && cur == this)
                ByCaster.Remove(_caster);
        }

        /// <summary>
        /// Gathers foes in a sphere centred half the range ahead, then keeps those inside a fan:
        /// from 0.6 behind the wall to range plus their radius ahead, within 4 vertically, and no
        /// further sideways than halfW + along·tan(cone) + radius. For example, with width 4, a 30°
        /// cone and a foe of radius 0.5 three units ahead, the sideways limit is 2 + 1.73 + 0.5 =
        /// 4.23.
        /// </summary>
        private void HitFront()
        {
            Vector3 origin = transform.position;
            Vector3 forward = transform.forward;
            float range = MountainConfig.ShatterRange.Value;
            float halfW = _width * 0.5f;
            // The angle is clamped to 5–85° so the tangent stays positive and finite.
            float cone = Mathf.Tan(Mathf.Clamp(MountainConfig.ShatterCone.Value, 5f, 85f) * Mathf.Deg2Rad);

            // Line of sight is checked from 1.1 above the wall's base.
            Vector3 source = origin + Vector3.up * 1.1f;
            foreach (Character foe in Spells.Combat.FoesNear(_caster, origin + forward * (range * 0.5f), range * 0.5f + halfW + 2f))
            {
                Vector3 toFoe = foe.transform.position - origin;
                float along = Vector3.Dot(toFoe, forward);
                Vector3 lateral = toFoe - forward * along;
                lateral.y = 0f;
                // Foes outside the fan that widens in front of the wall are missed.
                float radius = foe.GetRadius();
                if (along < -0.6f || along > range + radius) continue;
                if (Mathf.Abs(toFoe.y) > 4f) continue;
                if (lateral.magnitude > halfW + Mathf.Max(0f, along) * cone + radius) continue;
                Vector3 target = foe.GetCenterPoint();
                // A wall is a slab raised from the ground: what it hides behind it stays safe.
                if (!MountainSpells.Sees(source, target)) continue;

                Vector3 outward = toFoe;
                outward.y = 0f;
                // A foe standing at the wall's origin has no usable horizontal direction, so it is
                // pushed along the wall's forward.
                if (outward.sqrMagnitude < 0.01f) outward = forward;

                HitData.DamageTypes dmg = new HitData.DamageTypes();
                dmg.m_pierce = MountainConfig.ShatterPierce.Value * _power;
                dmg.m_blunt = MountainConfig.ShatterBlunt.Value * _power;
                // The caster is copied for the delayed hit; the foe is checked again when it lands.
                Character caster = _caster;
                Vector3 dir = outward.normalized + Vector3.up * 0.2f;
                // With TimedHits on, the delay is the distance ahead divided by 20, with distance
                // capped at 8, so the delay is at most 0.4 s. A foe 5 ahead is hit after 0.25 s.
                // With TimedHits off, the delay is 0.
                Spells.Later.Run(FxConfig.TimedHits ? Mathf.Clamp(along, 0f, 8f) / 20f : 0f, () =>
                {
                    if (foe == null || foe.IsDead()) return;
                    Spells.Combat.Hit(caster, foe, dmg, foe.GetCenterPoint(), dir,
                        MountainConfig.ShatterPush.Value, 1.5f, Skills.SkillType.ElementalMagic);
                });
            }
        }

        /// <summary>
        /// Runs once per client. It removes the collider, the visual and any root child named
        /// "crystal…". The break effect goes on a separate object at the wall's pose that lives 4
        /// seconds, so it outlasts the wall, which is removed after 0.5 s.
        /// </summary>
        private void ShowShatter()
        {
            if (_shownShatter) return;
            _shownShatter = true;
            if (_box != null) Destroy(_box);
            if (_wall != null) Destroy(_wall);
            foreach (Transform child in transform)
            {
                if (child.name.StartsWith("crystal")) Destroy(child.gameObject);
            }
            GameObject shatter = new GameObject("MagicBastionShatter");
            shatter.transform.SetPositionAndRotation(transform.position, transform.rotation);
            GameObject visual = SpellFx.BuildLocal("crystalbastion_shatter", shatter.transform, 1f);
            visual.transform.localScale = new Vector3(_width / 4f, 1f, 1f);
            // With no bundled shatter effect, the vanilla rock-destroy effect plays one unit above
            // the base.
            if (Bundles.Get<GameObject>("vfx_crystalbastion_shatter") == null)
                SpellFx.SpawnVanillaLocal("vfx_RockDestroyed", transform.position + Vector3.up,
                    transform.rotation, 1f, shatter.transform);
            Destroy(shatter, 4f);
        }

        /// <summary>
        /// Covers walls destroyed without Shatter having cleared their entry on this client.
        /// </summary>
        private void OnDestroy()
        {
            if (_caster != null && ByCaster.TryGetValue(_caster, out CrystalBastionObject cur) && cur == this)
                ByCaster.Remove(_caster);
        }

        /// <summary>A flare where a projectile strikes a wall.</summary>
        [HarmonyLib.HarmonyPatch]
        private static class BlockFlash
        {
            /// <summary>
            /// Static, so at most one flare plays every 0.15 s across all walls.
            /// </summary>
            private static float _next;

            /// <summary>
            /// OnHit is looked up by name. When it isn't found, Prepare returns false and Harmony
            /// skips the patch.
            /// </summary>
            private static System.Reflection.MethodBase Target() =>
                Swamp.Swamp.SafeMethod(typeof(Projectile), "OnHit");
            private static bool Prepare() => Target() != null;
            private static System.Reflection.MethodBase TargetMethod() => Target();

            /// <summary>
            /// Only the first Collider argument is examined, and the flare plays only if that
            /// collider sits under a wall. The prefix returns void, so OnHit itself always runs.
            /// </summary>
            private static void Prefix(Projectile __instance, object[] __args)
            {
                if (Time.time < _next || __args == null) return;
                foreach (object arg in __args)
                {
                    if (arg is Collider col && col != null)
                    {
                        if (col.GetComponentInParent<CrystalBastionObject>() == null) return;
                        _next = Time.time + 0.15f;
                        SpellFx.Burst("crystalbastion_block", __instance.transform.position,
                            __instance.transform.rotation, 1f, 1.2f);
                        return;
                    }
                }
            }
        }
    }
}
