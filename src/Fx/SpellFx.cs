using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>
    /// Visual and sound effects for casting spells and using artifacts.
    ///
    /// Every effect key is looked up first as bundle assets (vfx_&lt;key&gt; / sfx_&lt;key&gt;). Without a
    /// bundle VFX, the key's Def supplies vanilla prefabs and a procedural placeholder instead.
    ///
    /// The server builds nothing of its own: it bursts a single carrier object into the world, and
    /// every client builds its own local copy of the effect from it.
    ///
    /// A bundle prefab is a raw Unity asset, not a registered Valheim prefab, so every instance
    /// goes through StripNetworking() to remove networking components it may carry.
    /// </summary>
    internal static class SpellFx
    {
        /// <summary>
        /// Name of the registered carrier prefab that Register creates and Burst instantiates.
        /// </summary>
        public const string CarrierName = "MagicFx";

        /// <summary>
        /// Null until Register has run, and Burst does nothing while it is null.
        /// </summary>
        private static GameObject _carrier;

        public class Def
        {
            public string Key;
            public string[] VanillaFx = new string[0]; // vanilla prefabs played when no bundle VFX exists
            public Func<Transform, GameObject> Procedural;
            public string Clip;                      // bundle sound to use instead of "sfx_<key>"
            public bool LoopSound;
            public Func<GameObject[]> Sounds;        // sound prefabs, all of them played
            public float Volume = 1f;
            public float Shake;
            public float ShakeRange = 14f;
            public float Life = 4f;                  // seconds the carrier lingers
            public string[] VanillaSfx = new string[0];
        }

        /// <summary>
        /// One Def per key. Define overwrites any earlier Def registered under the same key.
        /// </summary>
        private static readonly Dictionary<string, Def> Defs = new Dictionary<string, Def>();

        /// <summary>Registers the effects of one key.</summary>
        public static void Define(Def d)
        {
            Defs[d.Key] = d;
        }

        /// <summary>A vanilla prefab by name, or null.</summary>
        public static GameObject Vanilla(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any failure of the cache lookup is treated as a missing prefab, so callers only need
            // to check for null.
            try { return PrefabManager.Cache.GetPrefab<GameObject>(name); }
            catch { return null; }
        }

        /// <summary>An empty Jotunn prefab with every collider, mesh renderer and mesh filter removed.</summary>
        public static GameObject EmptyPrefab(string name, bool networked)
        {
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name, networked);
            // DestroyImmediate rather than Destroy, so the components are already gone when the
            // prefab is returned and registered.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(f);
            return go;
        }

        /// <summary>Binds the effect settings and registers the networked, non-persistent carrier prefab.</summary>
        public static void Register()
        {
            FxConfig.Bind();
            _carrier = EmptyPrefab(CarrierName, true);
            // Burst makes one carrier per effect, so carriers are marked non-persistent and
            // FxCarrier removes each one after its life.
            _carrier.GetComponent<ZNetView>().m_persistent = false;
            _carrier.AddComponent<FxCarrier>();
            PrefabManager.Instance.AddPrefab(_carrier);
        }

        /// <summary>Builds the named effect locally under parent: the bundle VFX, or else the Def's vanilla
        /// prefabs and placeholder; then its sounds and camera shake.</summary>
        public static GameObject BuildLocal(string key, Transform parent, float scale = 1f)
        {
            GameObject root = new GameObject("fx_" + key);
            root.transform.SetParent(parent, false);
            // The scale on the root carries over to everything built under it.
            root.transform.localScale = Vector3.one * scale;
            Def d;
            // d may stay null, so a key that has only bundle assets still builds.
            Defs.TryGetValue(key, out d);

            // A bundle VFX takes priority: when it exists, VanillaFx and Procedural are not used
            // at all.
            GameObject vfx = Bundles.Get<GameObject>("vfx_" + key);
            if (vfx != null)
            {
                Instantiate(vfx, root.transform);
                Bundles.FixShaders(root, "vfx_" + key);
            }
            else if (d != null)
            {
                foreach (string fxName in d.VanillaFx)
                    SpawnVanillaLocal(fxName, root.transform.position, root.transform.rotation, scale, root.transform);
                if (d.Procedural != null)
                {
                    // A failing placeholder is only logged, so the sounds and shake below still
                    // run.
                    try { d.Procedural(root.transform); }
                    catch (Exception e) { Log.Warn("fx " + key + ": placeholder failed: " + e.Message); }
                }
            }

            // Sound sources are tried in order: Def.Sounds, then a bundle clip, then VanillaSfx.
            // If Sounds returns null, the clip is tried. If it returns an empty array, nothing
            // plays.
            GameObject[] sounds = null;
            if (d != null && d.Sounds != null)
            {
                try { sounds = d.Sounds(); }
                catch (Exception e) { Log.Warn("fx " + key + ": sounds failed: " + e.Message); }
            }
            // A null Clip falls back to "sfx_<key>".
            string clipName = (d != null ? d.Clip : null) ?? "sfx_" + key;
            AudioClip clip = sounds != null ? null : Bundles.Get<AudioClip>(clipName);
            float vol = FxConfig.SoundVolume;
            if (sounds != null)
            {
                foreach (GameObject s in sounds)
                    ScaleVolume(SpawnPrefabLocal(s, root.transform.position, root.transform.rotation, d.LoopSound ? root.transform : null), vol * d.Volume);
            }
            else if (clip != null)
            {
                AudioSource a = root.AddComponent<AudioSource>();
                a.clip = clip;
                a.loop = d != null && d.LoopSound;
                // A fully 3D sound, at full level within 2 m and fading out by 40 m.
                a.spatialBlend = 1f;
                a.minDistance = 2f;
                a.maxDistance = 40f;
                // Balance level times Def volume times the volume setting, clamped. Example: 0.8 ×
                // 1.5 × 1 = 1.2, which plays at 1.
                a.volume = Mathf.Clamp01(SfxBalance.Level(clipName) * (d != null ? d.Volume : 1f) * vol);
                a.outputAudioMixerGroup = Bundles.SfxGroup();
                a.Play();
            }
            else if (d != null)
            {
                foreach (string sfxName in d.VanillaSfx)
                    ScaleVolume(SpawnVanillaLocal(sfxName, root.transform.position, root.transform.rotation, 1f, d.LoopSound ? root.transform : null), vol * d.Volume);
            }

            // The shake range grows with scale but never drops below ShakeRange. Example: 14 at
            // scale 2 gives 28, and 14 at scale 0.5 stays 14.
            if (d != null && d.Shake > 0f) Shake(root.transform.position, d.Shake, d.ShakeRange * Mathf.Max(1f, scale));
            return root;
        }

        private static void Instantiate(GameObject prefab, Transform parent)
        {
            // While this static flag is set, a ZNetView in the copy does not register itself as a
            // network object, so the copy stays local.
            ZNetView.m_forceDisableInit = true;
            GameObject go = null;
            try { go = UnityEngine.Object.Instantiate(prefab, parent, false); }
            finally { ZNetView.m_forceDisableInit = false; }
            StripNetworking(go);
        }

        /// <summary>A purely-local audio/visual effect prefab: a bundle VFX instance under it, and, when a sound
        /// clip exists, an AudioSource playing it on awake. Returned un-instantiated, for EffectList; life > 0
        /// adds a SelfDestruct. Null if neither asset exists.
        ///
        /// volume: the clip's level via SfxBalance, scaled by the effect-volume setting. Pass a value >= 0 to
        /// override it per call.</summary>
        public static GameObject LocalEffectPrefab(string name, string vfx, string clip, float life, float volume = -1f,
                                                    bool networked = false)
        {
            GameObject v = Bundles.Get<GameObject>(vfx);
            AudioClip c = Bundles.Get<AudioClip>(clip);
            // Null when neither asset exists. Effects skips null entries, so the result can be
            // passed to it directly.
            if (v == null && c == null) return null;
            GameObject go = EmptyPrefab(name, networked);
            // A networked variant is also marked non-persistent and registered with Jotunn.
            if (networked)
            {
                go.GetComponent<ZNetView>().m_persistent = false;
                PrefabManager.Instance.AddPrefab(go);
            }
            if (v != null) { Instantiate(v, go.transform); go.AddComponent<ShaderGuard>(); }
            if (c != null)
            {
                AudioSource a = go.AddComponent<AudioSource>();
                a.clip = c;
                a.playOnAwake = true;
                a.spatialBlend = 1f;
                a.minDistance = 2f;
                a.maxDistance = 30f;
                // A negative volume selects the balance level. Any value of 0 or more, including
                // 0, overrides it.
                float bal = volume < 0f ? SfxBalance.Level(clip) : volume;
                // Example: an override of 2 with the setting at 0.7 gives 1.4, which is clamped to
                // 1.
                a.volume = Mathf.Clamp01(bal * FxConfig.SoundVolume);
                a.outputAudioMixerGroup = Bundles.SfxGroup();   // sfx bus -> the in-game FX slider
            }
            // With life at 0 or below, the effect removes nothing by itself.
            if (life > 0f)
            {
                go.AddComponent<SelfDestruct>().Life = life;
            }
            return go;
        }

        /// <summary>An idle bundle VFX parented at localPos under parent: true once it was attached.</summary>
        public static bool AttachIdle(Transform parent, string vfx, Vector3 localPos)
        {
            GameObject v = Bundles.Get<GameObject>(vfx);
            // If the asset or the parent is missing, nothing is created and the call returns
            // false.
            if (v == null || parent == null) return false;
            GameObject holder = new GameObject(vfx);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = localPos;
            Instantiate(v, holder.transform);
            holder.AddComponent<ShaderGuard>();
            return true;
        }

        /// <summary>An EffectList of already-built prefabs, each attached and inheriting the parent rotation.</summary>
        public static EffectList Effects(params GameObject[] prefabs)
        {
            List<EffectList.EffectData> data = new List<EffectList.EffectData>();
            foreach (GameObject p in prefabs)
            {
                if (p == null) continue;
                // A networked prefab gets a NetAttach; local-only prefabs have no ZNetView and skip it.
                if (p.GetComponent<ZNetView>() != null && p.GetComponent<NetAttach>() == null) p.AddComponent<NetAttach>();
                data.Add(new EffectList.EffectData { m_prefab = p, m_enabled = true, m_attach = true, m_inheritParentRotation = true });
            }
            return new EffectList { m_effectPrefabs = data.ToArray() };
        }

        /// <summary>Camera shake at point, scaled by the camera-shake setting.</summary>
        public static void Shake(Vector3 point, float strength, float range)
        {
            float k = FxConfig.CameraShake;
            // A setting of 0 turns shake off. Without a game camera this is a no-op.
            if (k <= 0f || strength <= 0f || GameCamera.instance == null) return;
            // Example: strength 2 with the setting at 0.5 gives 1. A failure is logged only once,
            // under "fx:shake".
            try { GameCamera.instance.AddShake(point, range, strength * k, false); }
            catch (Exception e) { Log.WarnOnce("fx:shake", "camera shake: " + e.Message); }
        }

        /// <summary>Scale the volume of every AudioSource already built into an instance.</summary>
        private static void ScaleVolume(GameObject go, float k)
        {
            // A factor of 1 would change nothing, so the walk over the sources is skipped.
            if (go == null || Mathf.Approximately(k, 1f)) return;
            // Multiplies the volume each source already has from its prefab.
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true)) a.volume = Mathf.Clamp01(a.volume * k);
        }

        /// <summary>A local, non-networked instance of a prefab, destroyed after 12 s.</summary>
        public static GameObject SpawnPrefabLocal(GameObject p, Vector3 pos, Quaternion rot, Transform parent = null)
        {
            if (p == null) return null;
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(p, pos, rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            StripNetworking(go);
            // worldPositionStays keeps the given position and rotation after parenting.
            if (parent != null) go.transform.SetParent(parent, true);
            // The 12 s timer also ends looping sounds parented under the effect root.
            UnityEngine.Object.Destroy(go, 12f);
            return go;
        }

        /// <summary>Destroys the ZSyncAnimation, ZSyncTransform and ZNetView components that sit on inactive
        /// objects of an instantiated copy.</summary>
        internal static void StripNetworking(GameObject go)
        {
            if (go == null) return;
            foreach (ZSyncAnimation sa in go.GetComponentsInChildren<ZSyncAnimation>(true))
                if (!sa.gameObject.activeInHierarchy) UnityEngine.Object.Destroy(sa);
            foreach (ZSyncTransform st in go.GetComponentsInChildren<ZSyncTransform>(true))
                if (!st.gameObject.activeInHierarchy) UnityEngine.Object.Destroy(st);
            foreach (ZNetView nv in go.GetComponentsInChildren<ZNetView>(true))
                if (!nv.gameObject.activeInHierarchy) UnityEngine.Object.Destroy(nv);
        }

        /// <summary>A local clone of a vanilla prefab, optionally parented and scaled, destroyed after 12 s.</summary>
        public static GameObject SpawnVanillaLocal(string name, Vector3 pos, Quaternion rot, float scale = 1f, Transform parent = null)
        {
            GameObject v = Vanilla(name);
            if (v == null) return null;
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(v, pos, rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            StripNetworking(go);
            if (parent != null) go.transform.SetParent(parent, true);
            // Applied after parenting, so the prefab's own scale is multiplied by the factor.
            if (scale != 1f) go.transform.localScale *= scale;
            UnityEngine.Object.Destroy(go, 12f);
            return go;
        }

        /// <summary>Server: burst a carrier ZDO into the world; every client builds the named effect locally.</summary>
        public static GameObject Burst(string key, Vector3 pos, Quaternion rot, float scale = 1f, float life = -1f,
                                       Character follow = null, Vector3 followOffset = default(Vector3))
        {
            // Before Register has run there is no carrier, and the call returns null.
            if (_carrier == null) return null;
            if (life <= 0f)
            {
                Def d;
                // A life of 0 or less falls back to the Def's Life, or to 4 s for an unknown key.
                life = Defs.TryGetValue(key, out d) ? d.Life : 4f;
            }

            // A plain Instantiate, so unlike the local copies the carrier keeps its networking.
            GameObject go = UnityEngine.Object.Instantiate(_carrier, pos, rot);
            FxCarrier car = go.GetComponent<FxCarrier>();
            ZDOID followId = ZDOID.None;
            if (follow != null)
            {
                ZNetView nv = follow.GetComponent<ZNetView>();
                // Only a valid net view yields an id. Otherwise the carrier stays where it was
                // spawned.
                if (nv != null && nv.IsValid()) followId = nv.GetZDO().m_uid;
            }
            car.Init(key, scale, life, followId, followOffset);
            return go;
        }
    }

    /// <summary>The synced carrier: tiny networked object; clients build the real FX under it.</summary>
    internal class FxCarrier : MonoBehaviour
    {
        private ZNetView _nview;
        private bool _built;
        private float _life;
        private float _age;
        private ZDOID _follow = ZDOID.None;
        private Vector3 _offset;
        private Transform _followT;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        public void Init(string key, float scale, float life, ZDOID follow, Vector3 offset)
        {
            // With no valid view nothing is stored. Build then finds no key and keeps waiting.
            if (_nview == null || !_nview.IsValid()) return;
            ZDO z = _nview.GetZDO();
            z.Set("fx", key);
            z.Set("fxs", scale);
            z.Set("fxl", life);
            z.Set("fxf", follow);
            z.Set("fxo", offset);
            // The creating client builds at once. Other clients build from the same ZDO fields in
            // Start or Update.
            Build();
        }

        /// <summary>
        /// On other clients Init never runs, so the effect comes from the synced fields.
        /// </summary>
        private void Start() { if (!_built) Build(); }

        private void Build()
        {
            if (_built || _nview == null || !_nview.IsValid()) return;
            ZDO z = _nview.GetZDO();
            string key = z.GetString("fx", "");
            if (string.IsNullOrEmpty(key)) return; // wait for Init
            // This is set before building, so a build that throws is not retried every frame.
            _built = true;
            _life = z.GetFloat("fxl", 4f);
            _follow = z.GetZDOID("fxf");
            _offset = z.GetVec3("fxo", Vector3.zero);
            SpellFx.BuildLocal(key, transform, z.GetFloat("fxs", 1f));
        }

        private void Update()
        {
            // The return means age starts counting only once the effect is built.
            if (!_built) { Build(); return; }
            _age += Time.deltaTime;

            if (_follow != ZDOID.None)
            {
                // The lookup repeats each frame until the followed object is loaded. Until then,
                // or once it is gone, the carrier stays where it last was.
                if (_followT == null && ZNetScene.instance != null)
                {
                    GameObject f = ZNetScene.instance.FindInstance(_follow);
                    if (f != null) _followT = f.transform;
                }
                // The offset is added in world space and does not rotate with the followed object.
                if (_followT != null) transform.position = _followT.position + _offset;
            }

            // Every client counts its own age, but only the owner removes the carrier, and that
            // removal applies for everyone.
            if (_age > _life && _nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
