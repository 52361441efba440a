/*
 * Finds, loads and searches the mod's asset bundles, and fits what it takes from them to the
 * game's rendering and audio. Load fills the bundle list. Get then searches that list in load
 * order, memoizes each lookup and runs FixShaders on every GameObject it returns. FixShaders,
 * GhostMaterial and ToGameParticle all rely on one particle shader, taken from the game's own
 * effect prefabs and cached here, and the Remapped table records which materials were already
 * converted and whether they blend additively. SfxGroup borrows the output mixer group of a game
 * sound prefab in the same way, and all of this state is static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using Jotunn.Utils;

namespace TelneNia.Fx
{
    // The mod's asset bundles: those embedded in this assembly, plus loose bundle files
    // (no extension) beside the plugin dll that are not already embedded.
    internal static class Bundles
    {
        /// <summary>
        /// Loaded bundles in load order, embedded ones first and loose files after them; Get
        /// returns the first match in this order.
        /// </summary>
        private static readonly List<AssetBundle> All = new List<AssetBundle>();
        /// <summary>
        /// Lookup results keyed by type name and asset name, e.g. Get&lt;Material&gt;("x") uses the
        /// key "Material:x"; a miss is stored as null too, so a missing asset is searched for only
        /// once.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> Cache = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// Materials already moved to the game particle shader, each with the additive flag
        /// ToGameParticle decided on first sight.
        /// </summary>
        private static readonly Dictionary<Material, bool> Remapped = new Dictionary<Material, bool>();
        /// <summary>
        /// Names already logged by FixShaders, so each name reports its shader fixes at most once.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// The cached game particle shader; GameParticleShader drops it and searches again once it
        /// reports unsupported.
        /// </summary>
        private static Shader _particleShader;
        private static AudioMixerGroup _sfxGroup;
        /// <summary>
        /// Set on the first SfxGroup call, so a failed search is not repeated.
        /// </summary>
        private static bool _lookedForMixer;

        /// <summary>
        /// Reads bundles whose names start with "elridor_" from the assembly resources and then
        /// from the plugin folder; a name taken in the first pass is skipped in the second, so the
        /// embedded copy wins over a loose file of the same name.
        /// </summary>
        public static void Load()
        {
            Assembly asm = typeof(Bundles).Assembly;
            HashSet<string> seen = new HashSet<string>();
            // 1. Embedded in the assembly.
            foreach (string resName in asm.GetManifestResourceNames())
            {
                // The bundle name is the part after the last dot of the resource name, e.g.
                // "TelneNia.Assets.elridor_fx" gives "elridor_fx".
                int i = resName.LastIndexOf('.');
                string bundleName = i >= 0 ? resName.Substring(i + 1) : resName;
                // seen.Add fails for a second resource with the same final segment, so each bundle
                // name is loaded once.
                if (!bundleName.StartsWith("elridor_") || !seen.Add(bundleName)) continue;
                string captured = resName;
                TryAdd(bundleName, () =>
                {
                    byte[] data;
                    using (Stream s = asm.GetManifestResourceStream(captured))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The resource is copied into a memory stream because LoadFromMemory takes
                        // a byte array.
                        s.CopyTo(ms);
                        data = ms.ToArray();
                    }
                    return AssetBundle.LoadFromMemory(data);
                });
            }
            // 2. On disk beside the plugin dll.
            string dir = Path.GetDirectoryName(asm.Location);
            // An empty assembly location yields no directory, and then the disk pass is skipped.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "elridor_*"))
                {
                    string n = Path.GetFileName(file);
                    // Files with an extension are left out, e.g. "elridor_fx.manifest" next to
                    // "elridor_fx".
                    if (Path.HasExtension(n) || !seen.Add(n)) continue;
                    TryAdd(n, () => AssetUtils.LoadAssetBundle(file));
                }
            Log.Verbose(All.Count + " asset bundle(s) loaded");
        }

        /// <summary>
        /// Runs one loader; a null bundle is dropped without a message, and an exception becomes a
        /// warning instead of ending Load, so the other bundles still load.
        /// </summary>
        private static void TryAdd(string name, Func<AssetBundle> load)
        {
            try
            {
                AssetBundle b = load();
                if (b != null)
                {
                    All.Add(b);
                    Log.Verbose("bundle " + name);
                }
            }
            catch (Exception e)
            {
                Log.Warn("bundle " + name + " failed to load: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null for an empty name without touching the cache; otherwise searches each
        /// bundle in order, treats a LoadAsset exception as a miss and stops at the first hit.
        /// </summary>
        public static T Get<T>(string name) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = typeof(T).Name + ":" + name;
            if (Cache.TryGetValue(key, out UnityEngine.Object cached)) return cached as T;
            T found = null;
            foreach (AssetBundle b in All)
            {
                try { found = b.LoadAsset<T>(name); } catch { found = null; }
                if (found != null) break;
            }
            // Shaders are fixed only when an asset is first found; cached hits come back as they
            // were left.
            if (found is GameObject go) FixShaders(go, name);
            Cache[key] = found;
            return found;
        }

        // Materials whose shader is missing, unsupported or an old built-in one are moved to a
        // game shader: particle-like renderers to the game particle shader, the rest to Diffuse.
        public static void FixShaders(GameObject go, string who = null)
        {
            // Walks every renderer, inactive ones included, and each shared material slot; ok
            // counts materials moved to a game shader, bad those whose target shader was
            // unavailable. Changing shared materials affects every object that uses the same
            // material.
            if (go == null) return;
            int ok = 0, bad = 0;
            foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    Shader sh = m.shader;
                    string shName = sh != null ? sh.name : "";
                    // Everything that draws as a particle: a ParticleSystemRenderer, a trail, a line,
                    // or any material on a particle shader.
                    bool particle = rend is ParticleSystemRenderer || rend is TrailRenderer ||
                                    rend is LineRenderer || shName.Contains("Particles");
                    bool alreadyRemapped = Remapped.ContainsKey(m);
                    // The last term catches an already converted particle material whose shader is
                    // no longer the current game particle shader, e.g. after the cached shader was
                    // searched again, so it is moved once more using its stored blend flag.
                    bool lost = sh == null || !sh.isSupported
                        || shName.StartsWith("Legacy Shaders/Particles") || shName == "Standard"
                        || shName == "Hidden/InternalErrorShader"
                        || (alreadyRemapped && particle && sh != GameParticleShader());
                    if (!lost) continue;
                    // Particle-like materials go to the game particle shader and everything else
                    // goes to Diffuse; each result counts toward ok or bad.
                    bool fixedOk = particle ? ToGameParticle(m) : ToDiffuse(m);
                    if (fixedOk) ok++; else bad++;
                }
            }
            // Logs only when a name is given, at least one material was touched, and this name has
            // not reported before.
            if (who != null && (ok > 0 || bad > 0) && Reported.Add(who))
                Log.Verbose(who + ": " + ok + " material(s) moved to game shaders, " + bad + " could not be fixed"
                    + " (particle shader: " + (GameParticleShader() != null ? GameParticleShader().name + ", supported " + GameParticleShader().isSupported : "none") + ")");
        }

        // Taken from loaded game effects, with the loaded shaders as a fallback.
        private static Shader GameParticleShader()
        {
            // Searches the listed game effect prefabs in order for a ParticleSystemRenderer whose
            // supported shader name starts with "Particles/Standard Unlit"; if none is found, it
            // falls back to a loaded shader named exactly "Particles/Standard Unlit2".
            if (_particleShader != null && _particleShader.isSupported) return _particleShader;
            _particleShader = null;
            foreach (string n in new[] { "vfx_creature_soothed", "fx_summon_start", "vfx_Potion_eitr_minor", "vfx_HitSparks", "vfx_StaffShield" })
            {
                GameObject prefab = SpellFx.Vanilla(n);
                if (prefab == null) continue;
                foreach (ParticleSystemRenderer pr in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Shader sh = pr.sharedMaterial != null ? pr.sharedMaterial.shader : null;
                    if (sh != null && sh.isSupported && sh.name.StartsWith("Particles/Standard Unlit"))
                    {
                        _particleShader = sh;
                        break;
                    }
                }
                if (_particleShader != null) break;
            }
            if (_particleShader == null)
                foreach (Shader sh in Resources.FindObjectsOfTypeAll<Shader>())
                    if (sh != null && sh.isSupported && sh.name == "Particles/Standard Unlit2")
                    {
                        _particleShader = sh;
                        break;
                    }
            // Nothing is cached on failure, so every later call searches again and logs this
            // warning again.
            if (_particleShader == null) Log.Warn("game particle shader not found, bundle effects may look wrong");
            return _particleShader;
        }

        // A new alpha-blended material on the game particle shader with the source's texture and the given tint.
        public static Material GhostMaterial(Material source, Color tint)
        {
            // Without the game particle shader no material is built, and callers get null.
            Shader sh = GameParticleShader();
            if (sh == null) return null;
            Material m = new Material(sh) { name = (source != null ? source.name : "ghost") + "_spirit" };
            Texture tex = source != null && source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
            if (tex != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            // Same blend setup as the non-additive branch of ToGameParticle: Fade mode, the 5/10
            // source and destination pair, and no depth writing.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            if (m.HasProperty("_BlendOp")) m.SetFloat("_BlendOp", 0f);
            if (m.HasProperty("_ColorMode")) m.SetFloat("_ColorMode", 0f);
            if (m.HasProperty("_SoftParticlesEnabled")) m.SetFloat("_SoftParticlesEnabled", 0f);
            // Assigning the array replaces every keyword the material had with the alpha blend
            // keyword alone.
            m.shaderKeywords = new[] { "_ALPHABLEND_ON" };
            // 3000 is Unity's transparent render queue, so the material draws after opaque
            // geometry.
            m.renderQueue = 3000;
            return m;
        }

        private static bool ToDiffuse(Material m)
        {
            // Returns false, which FixShaders counts as not fixed, when the legacy shader is
            // missing or unsupported; the material is then left unchanged.
            Shader sh = Shader.Find("Legacy Shaders/Diffuse");
            if (sh == null || !sh.isSupported) return false;
            m.shader = sh;
            return true;
        }

        // Additive when the material name holds "_add" or "additive".
        private static bool ToGameParticle(Material m)
        {
            // On the first sight of a material, it decides the additive flag from the name,
            // carries the colour over and records the material in Remapped. Later calls reuse the
            // stored flag and only reassign the shader, so the colour is never scaled twice.
            Shader sh = GameParticleShader();
            if (sh == null) return false;
            bool add;
            if (!Remapped.TryGetValue(m, out add))
            {
                add = m.name.Contains("_add") || m.name.ToLowerInvariant().Contains("additive");
                // A _TintColor is doubled: (0.5, 0.5, 0.5, 0.5) becomes (1, 1, 1, 1), and (3, 1,
                // 0.2, 0.8) becomes (6, 2, 0.4, 1.6), which the clamp below turns into (4, 2, 0.4,
                // 1).
                Color c = m.HasProperty("_TintColor") ? m.GetColor("_TintColor") * 2f
                    : m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                // The texture is read before the shader swap and set again after it.
                Texture tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                m.shader = sh;
                if (tex != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(
                    Mathf.Min(c.r, 4f), Mathf.Min(c.g, 4f), Mathf.Min(c.b, 4f), Mathf.Clamp01(c.a)));
                Remapped[m] = add;
            }
            else
                m.shader = sh;   // keep the old additive/blend flag for every later reuse of the same material
            // RenderMode: 0 Opaque, 2 Fade, 4 Additive. Alpha blend classic: SrcAlpha, OneMinusSrcAlpha.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", add ? 4f : 2f);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", add ? 1f : 10f);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            if (m.HasProperty("_BlendOp")) m.SetFloat("_BlendOp", 0f);
            if (m.HasProperty("_ColorMode")) m.SetFloat("_ColorMode", 0f);
            if (m.HasProperty("_SoftParticlesEnabled")) m.SetFloat("_SoftParticlesEnabled", 0f);
            m.shaderKeywords = new[] { "_ALPHABLEND_ON" };
            m.renderQueue = 3000;
            return true;
        }

        // The game's SFX mixer group, found once on one of its sound prefabs.
        public static AudioMixerGroup SfxGroup()
        {
            // After the first call, this returns the stored result, which may be null.
            if (_lookedForMixer) return _sfxGroup;
            _lookedForMixer = true;
            // Tries the listed game sound prefabs in order and takes the mixer group of the first
            // AudioSource found (inactive ones too) that has one.
            foreach (string n in new[] { "sfx_hit", "sfx_pickup", "sfx_arrow_hit", "sfx_eat" })
            {
                GameObject prefab = SpellFx.Vanilla(n);
                AudioSource src = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                if (src != null && src.outputAudioMixerGroup != null) { _sfxGroup = src.outputAudioMixerGroup; break; }
            }
            return _sfxGroup;
        }
    }
}
