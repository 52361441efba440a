using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelneNia.Util
{
    /// <summary>
    /// Finished-gear colouring: every colour texture of a piece is repainted from its own cloth, trim and metal
    /// areas into the palette's colours, so the shading stays. Normal maps, metal maps, emissive and masks are never touched.
    /// </summary>
    internal static class MageRecolor
    {
        /// <summary>
        /// Keyed by palette name and source instance ID. A failed repaint stores null here, so each
        /// texture is tried only once per palette and is left vanilla after that.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Done = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

        internal sealed class Palette
        {
            public string Name;
            public Color ClothDark, ClothLight;
            public Color TrimDark, TrimLight;
            public Color Metal;
            public Color Glow;
        }

        public static void Apply(CustomItem item, Palette p)
        {
            // Only MeshRenderer and SkinnedMeshRenderer materials are repainted; particle and
            // other renderers keep theirs. Pieces sharing a vanilla material with the same palette
            // end up sharing one copy.
            if (item?.ItemPrefab == null || p == null) return;
            foreach (var r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                var mats = r.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                    if (mats[i] != null) mats[i] = Mesh(mats[i], p);
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the change to take effect.
                r.sharedMaterials = mats;
            }
            var data = item.ItemDrop.m_itemData.m_shared;
            if (data.m_armorMaterial != null) data.m_armorMaterial = Paint(data.m_armorMaterial, p);
        }

        /// <summary>
        /// The palette's Name goes into the key, not the Palette object. A second palette with an
        /// equal Name therefore gets the first one's cached materials and textures.
        /// </summary>
        private static string Key(Object o, Palette p) => p.Name + ":" + o.GetInstanceID();

        /// <summary>A mesh wears its own copy, with the colour textures rebuilt and nothing else.</summary>
        private static Material Mesh(Material src, Palette p)
        {
            if (Mats.TryGetValue(Key(src, p), out var m)) return m;
            m = new Material(src) { name = src.name + "_" + p.Name };
            foreach (var prop in m.GetTexturePropertyNames())
                if (IsColourTexture(prop))
                {
                    var t = Repaint(m.GetTexture(prop), p);
                    if (t != null) m.SetTexture(prop, t);
                }
            // White keeps the material's tint from multiplying the repainted colours.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // Emission keeps its strength, capped at 2, but takes the palette's hue. For example,
            // (0.5, 3, 1) has a max of 3 and becomes Glow*2. An emission at or below 0.01 in every
            // channel is left as it was.
            if (m.HasProperty("_EmissionColor"))
            {
                var e = m.GetColor("_EmissionColor");
                var max = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                if (max > 0.01f) m.SetColor("_EmissionColor", p.Glow * Mathf.Min(max, 2f));
            }
            // the copy goes matte so the recoloured cloth does not read as metal
            ModelSwap.MakeMatte(m);
            Mats[Key(src, p)] = m;
            return m;
        }

        /// <summary>The worn armour material: only its chest and legs colour textures are repainted.</summary>
        private static Material Paint(Material src, Palette p)
        {
            if (Mats.TryGetValue(Key(src, p), out var m)) return m;
            m = new Material(src) { name = src.name + "_" + p.Name };
            foreach (var prop in m.GetTexturePropertyNames())
            {
                var name = prop.ToLowerInvariant();
                // Other texture properties of this material keep their vanilla images.
                if ((name.Contains("chest") || name.Contains("legs")) && IsColourTexture(prop))
                {
                    var t = Repaint(m.GetTexture(prop), p);
                    if (t != null) m.SetTexture(prop, t);
                }
            }
            // matte for the same reason as the mesh copy
            ModelSwap.MakeMatte(m);
            Mats[Key(src, p)] = m;
            return m;
        }

        /// <summary>Colour maps only. Bumps, metal and emission maps carry the relief and the light, they are not painted over.</summary>
        private static bool IsColourTexture(string prop)
        {
            var n = prop.ToLowerInvariant();
            // These are substring tests on the lowercased name. "_MetallicGlossMap" is excluded by
            // "metal" and "_DetailAlbedoMap" by "detail", while "_MainTex" passes.
            return !n.Contains("bump") && !n.Contains("normal") && !n.Contains("metal")
                && !n.Contains("emis") && !n.Contains("mask") && !n.Contains("noise")
                && !n.Contains("ramp") && !n.Contains("detail") && !n.Contains("occlusion");
        }

        /// <summary>The inventory icons, each replaced by a repainted copy of its own sprite area at the same scale.</summary>
        public static void Icon(CustomItem item, Palette p)
        {
            var data = item?.ItemDrop?.m_itemData?.m_shared;
            if (data?.m_icons == null || p == null) return;
            for (var i = 0; i < data.m_icons.Length; i++)
            {
                var icon = data.m_icons[i];
                if (icon == null) continue;
                try
                {
                    var tex = Read(icon.texture);
                    if (tex == null) continue;
                    // The sprite may sit in an atlas, so only its own rectangle is copied, rounded
                    // to whole pixels.
                    var rect = icon.textureRect;
                    int x = Mathf.RoundToInt(rect.x), y = Mathf.RoundToInt(rect.y);
                    int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
                    var c = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = icon.name + "_" + p.Name };
                    c.SetPixels(tex.GetPixels(x, y, w, h));
                    // The full-size copy is needed only for this one rectangle.
                    Object.Destroy(tex);
                    var px = c.GetPixels32();
                    for (var j = 0; j < px.Length; j++) px[j] = Map(px[j], p);
                    c.SetPixels32(px);
                    c.Apply();
                    // A centre pivot and the source's pixelsPerUnit keep the icon at its old size.
                    data.m_icons[i] = Sprite.Create(c, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
                }
                catch (System.Exception ex)
                {
                    // Any failure leaves this icon as it was and moves on to the next one.
                    Log.Warn(p.Name + " icon: kept the vanilla one (" + ex.Message + ")");
                }
            }
        }

        /// <summary>Texture2D.GetPixels needs a readable texture and the AssetBundle one is not, so it
        /// comes through a render texture.</summary>
        private static Texture2D Read(Texture src)
        {
            if (src == null) return null;
            var w = src.width;
            var h = src.height;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // restored after the read.
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            // The caller owns this texture: Repaint keeps it and rebuilds its mipmaps, while Icon
            // destroys it after copying.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = src.wrapMode;
            tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            RenderTexture.active = prev;
            // The temporary render texture is released here and must not be kept past this point.
            RenderTexture.ReleaseTemporary(rt);
            return tex;
        }

        private static Texture2D Repaint(Texture src, Palette p)
        {
            if (src == null) return null;
            var key = Key(src, p);
            if (Done.TryGetValue(key, out var t)) return t;
            try
            {
                // RenderTexture read works for any texture, readable or not
                var tex = Read(src);
                tex.name = src.name + "_" + p.Name;
                var px = tex.GetPixels32();
                for (var i = 0; i < px.Length; i++) px[i] = Map(px[i], p);
                tex.SetPixels32(px);
                // Apply(true) uploads the pixels and rebuilds the mip chain from the repainted top
                // level.
                tex.Apply(true);
                Done[key] = tex;
                return tex;
            }
            catch (System.Exception e)
            {
                Log.Warn(p.Name + ": could not repaint " + src.name + ", keeping vanilla. " + e.Message);
                Done[key] = null;
                return null;
            }
        }

        /// <summary>One pixel into the palette: dark areas to metal, pale areas to trim, coloured areas to cloth, alpha kept.</summary>
        internal static Color32 Map(Color32 c32, Palette p)
        {
            var c = (Color)c32;
            Color.RGBToHSV(c, out var h, out var s, out var v);
            // Red wraps around hue 0, so both ends of the hue range count.
            var red = h < 0.11f || h > 0.86f;
            Color o;
            // The branches are tried in order on h, s and v in 0..1. Any pixel below v 0.14 goes
            // to metal whatever its hue: v 0 gives Metal*0.55 and v 0.13 gives about Metal*0.97.
            // Pale grey becomes trim, with v 0.81 landing halfway between TrimDark and TrimLight.
            // Saturated red becomes cloth at full ClothLight from v 0.74. Mid grey below v 0.38
            // becomes metal up to about Metal*1.37. Other greys and colours become slightly dimmed
            // cloth.
            if (v < 0.14f) o = p.Metal * (0.55f + 3.2f * v);
            else if (s < 0.24f && v > 0.62f) o = Color.Lerp(p.TrimDark, p.TrimLight, Mathf.Clamp01((v - 0.62f) / 0.38f));
            else if (red && s >= 0.24f) o = Color.Lerp(p.ClothDark, p.ClothLight, Mathf.Clamp01((v - 0.12f) / 0.62f));
            else if (s < 0.24f) o = v < 0.38f ? p.Metal * (0.7f + 1.8f * v) : Color.Lerp(p.ClothDark, p.ClothLight, Mathf.Clamp01((v - 0.38f) / 0.50f)) * 0.9f;
            else o = Color.Lerp(p.ClothDark, p.ClothLight, Mathf.Clamp01((v - 0.15f) / 0.70f)) * 0.95f;
            // Multiplying a Color also scales its alpha, so the source alpha is restored here. The
            // conversion back to Color32 clamps any channel above 1.
            o.a = c.a;
            return o;
        }
    }

    /// <summary>
    /// Swaps mesh + texture onto a cloned piece from embedded assets.
    /// Rigid pieces: one MeshRenderer child under the right bone.
    /// Skinned: one SkinnedMeshRenderer re-rigged onto the host skeleton.
    /// Material is a copy of the vanilla piece's material with the embedded textures bound on top.
    /// </summary>
    internal static class ModelSwap
    {
        /// <summary>
        /// A name's position in this list is its slot in order[], and order[] is what LoadSkinned
        /// receives. Inserting, removing or reordering names changes which renderer bone each slot
        /// maps to.
        /// </summary>
        private static readonly string[] BoneNames =
        {
            "Hips","Spine","Spine1","Spine2","Neck","Head","Jaw",
            "LeftShoulder","LeftArm","LeftForeArm","LeftHand",
            "LeftHandThumb1","LeftHandThumb2","LeftHandThumb3",
            "LeftHandIndex1","LeftHandIndex2","LeftHandIndex3",
            "LeftHandMiddle1","LeftHandMiddle2","LeftHandMiddle3",
            "LeftHandRing1","LeftHandRing2","LeftHandRing3",
            "LeftHandPinky1","LeftHandPinky2","LeftHandPinky3",
            "RightShoulder","RightArm","RightForeArm","RightHand",
            "RightHandThumb1","RightHandThumb2","RightHandThumb3",
            "RightHandIndex1","RightHandIndex2","RightHandIndex3",
            "RightHandMiddle1","RightHandMiddle2","RightHandMiddle3",
            "RightHandRing1","RightHandRing2","RightHandRing3",
            "RightHandPinky1","RightHandPinky2","RightHandPinky3",
            "LeftUpLeg","LeftLeg","LeftFoot","LeftToeBase",
            "RightUpLeg","RightLeg","RightFoot","RightToeBase"
        };

        public class Rigid
        {
            public string Parent = "attach";                       // child of the prefab to attach under; "" = prefab root
            public bool HideAll;                                   // hide every MeshRenderer in the prefab, not just in Parent
            public string MeshFile;                                // mesh file, default "<stem>.ymsh.gz"
            public bool KeepOthers;                                // don't hide the vanilla Parent renderers
            public Shader Shader;                                  // draw with this shader instead of a copy of the vanilla material
            public Vector3 LocalPosition = Vector3.zero;
            public Quaternion LocalRotation = Quaternion.identity;
            public Vector3 LocalScale = Vector3.one;
            public float Emission = 1.5f;
            public bool ReplaceColliders = true;                   // disable the vanilla colliders and add a box around the mesh; false keeps them
            public string Name = "MagicModel";
        }

        /// <summary>
        /// Checks only the default mesh name. A Rigid with its own MeshFile is checked inside
        /// ApplyRigid instead.
        /// </summary>
        public static bool HasRigid(string stem)
            => EmbeddedAssets.Exists(stem + ".ymsh.gz") && EmbeddedAssets.Exists(stem + "_albedo.jpg");

        public static bool HasSkinned(string stem)
            => EmbeddedAssets.Exists(stem + "_skin.ymsh.gz") && EmbeddedAssets.Exists(stem + "_albedo.jpg");

        /// <summary>Pieces that keep the vanilla body shader instead of being drawn with an armor shader.</summary>
        public static readonly HashSet<string> KeepBodyShader = new HashSet<string> { "arm_herdwardtunic" };

        /// <summary>Pieces whose material is always made matte.</summary>
        public static readonly HashSet<string> Matte = new HashSet<string>();

        /// <summary>Rigid piece: single prefab (no variant), embedded "<stem>.ymsh.gz" + "<stem>_albedo.jpg".
        /// Returns false if the asset is missing / decode fails (caller falls back to placeholder).</summary>
        public static bool ApplyRigid(GameObject prefab, string stem, Rigid opt = null)
        {
            opt = opt ?? new Rigid();
            var meshFile = opt.MeshFile ?? stem + ".ymsh.gz";
            // Missing assets return false here, before the try, without any log line.
            if (!EmbeddedAssets.Exists(meshFile) || !EmbeddedAssets.Exists(stem + "_albedo.jpg")) return false;
            var who = prefab.name;
            try
            {
                Transform host = string.IsNullOrEmpty(opt.Parent) ? prefab.transform : prefab.transform.Find(opt.Parent);
                if (host == null) { Log.Warn(who + ": no '" + opt.Parent + "' child for the model"); return false; }
                // With HideAll the vanilla material is taken from the whole prefab, the same scope
                // that is hidden below.
                var mat = MakeMaterial(opt.HideAll ? prefab.transform : host, stem, who, opt.Emission, opt.Shader);
                if (mat == null) return false;
                var mesh = EmbeddedAssets.LoadMesh(meshFile, who + "_mesh");
                if (TwoSided(stem)) mesh = CleanArmor.DoubleSided(mesh);
                // Hiding runs before the new object is created. This keeps the new MeshRenderer
                // under host out of this loop.
                if (!opt.KeepOthers)
                    foreach (var r in (opt.HideAll ? prefab.transform : host).GetComponentsInChildren<Renderer>(true))
                        // leave particle systems running
                        if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
                // Colliders are turned off only under host, even when HideAll hides renderers
                // across the whole prefab.
                if (opt.ReplaceColliders)
                    foreach (var c in host.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                var go = new GameObject(opt.Name);
                // Same layer as the host, so the new model is drawn and collides on the host's
                // layer.
                go.layer = host.gameObject.layer;
                go.transform.SetParent(host, false);
                go.transform.localPosition = opt.LocalPosition;
                go.transform.localRotation = opt.LocalRotation;
                go.transform.localScale = opt.LocalScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                if (opt.ReplaceColliders)
                {
                    var box = go.AddComponent<BoxCollider>();
                    // The box sits on the new object, so the mesh-space bounds line up with the
                    // model, including its local scale.
                    box.center = mesh.bounds.center;
                    // A floor of 0.03 per axis gives flat meshes a box with some thickness: bounds
                    // of (0.5, 0, 0.2) become (0.5, 0.03, 0.2).
                    box.size = Vector3.Max(mesh.bounds.size, new Vector3(0.03f, 0.03f, 0.03f));
                }
                return true;
            }
            catch (System.Exception e)
            {
                Log.Error($"{who}: could not load model '{stem}', keeping the placeholder. {e}");
                return false;
            }
        }

        /// <summary>The embedded skinned mesh with its bones mapped onto the renderer's bones by name
        /// (so renderer.bones[order[i]] is bone BoneNames[i], -1 where missing) and the renderer's bind poses.</summary>
        internal static Mesh LoadSkinnedFor(SkinnedMeshRenderer smr, string meshStem, string meshName)
        {
            // order[i] is the renderer bone index for BoneNames[i], or -1 when the renderer has no
            // bone of that name. The first match wins.
            var order = new int[BoneNames.Length];
            for (var i = 0; i < BoneNames.Length; i++)
            {
                order[i] = -1;
                for (var j = 0; j < smr.bones.Length; j++)
                    if (smr.bones[j] != null && smr.bones[j].name == BoneNames[i]) { order[i] = j; break; }
            }
            var mesh = EmbeddedAssets.LoadSkinned(meshStem + "_skin.ymsh.gz", meshName, order);
            // Bind poses are taken from the renderer's own mesh, so the embedded weights are read
            // against the host skeleton's rest pose.
            mesh.bindposes = smr.sharedMesh.bindposes;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <param name="meshStem">Optional separate stem for the mesh/skin files, everything else (prefab, textures, icon) keeps <paramref name="stem"/>.</param>
        public static bool ApplySkinned(GameObject prefab, string stem, float emission = 1.5f, string meshStem = null)
        {
            if (!HasSkinned(stem)) return false;
            var who = prefab.name;
            try
            {
                var attach = prefab.transform.Find("attach_skin");
                // When there are several skinned renderers, the one with the most vertices is
                // swapped. Renderers without a mesh are ignored.
                var smr = attach?.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r.sharedMesh != null)
                    .OrderByDescending(r => r.sharedMesh.vertexCount)
                    .FirstOrDefault();
                if (smr == null) { Log.Warn(who + ": no attach_skin renderer for '" + stem + "'"); return false; }
                var mat = MakeMaterial(attach, stem, who, emission);
                if (mat == null) return false;
                // drawn from both sides
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
                // The same name mapping that LoadSkinnedFor builds.
                int[] order = new int[BoneNames.Length];
                for (var i = 0; i < BoneNames.Length; i++)
                {
                    order[i] = -1;
                    for (var j = 0; j < smr.bones.Length; j++)
                        if (smr.bones[j] != null && smr.bones[j].name == BoneNames[i]) { order[i] = j; break; }
                }
                var mesh = EmbeddedAssets.LoadSkinned((meshStem ?? stem) + "_skin.ymsh.gz", who + "_skin", order);
                mesh.bindposes = smr.sharedMesh.bindposes;
                if (TwoSided(stem)) mesh = CleanArmor.DoubleSided(mesh);
                // Bounds are recomputed after the optional doubling, so they cover the final mesh.
                mesh.RecalculateBounds();
                smr.sharedMesh = mesh;
                smr.sharedMaterials = new[] { mat };
                // only the swapped renderer stays
                foreach (var other in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (other != null && other != smr && !smr.transform.IsChildOf(other.transform))
                        Object.DestroyImmediate(other.gameObject);
                // The child list is copied first because children are destroyed while it is
                // walked. DestroyImmediate removes them at once rather than at the end of the
                // frame, so the prefab is already clean when this method returns.
                foreach (var module in prefab.transform.Cast<Transform>().ToList())
                    if (module != attach && module.name.StartsWith("attach_skin"))
                        Object.DestroyImmediate(module.gameObject);
                // Expand grows the size by the given amount. Bounds of size (1, 2, 1) have a
                // diagonal of about 2.45, so each axis grows by about 1.22.
                var b = smr.localBounds;
                b.Expand(b.size.magnitude * 0.5f);   // posed geometry can leave the bind bounds and get culled
                smr.localBounds = b;
                var drop = prefab.GetComponent<ItemDrop>();
                // The worn look comes from the swapped renderer alone, so no armour material is
                // left on the item.
                if (drop != null) drop.m_itemData.m_shared.m_armorMaterial = null;
                // an embedded ground mesh replaces the dropped item's vanilla look
                var ground = stem + "_ground.ymsh.gz";
                // Every MeshRenderer outside attach_skin is hidden, and a new child with the worn
                // material shows the dropped item. For example, bounds centred at (0.1, 0.4, 0)
                // with a lowest y of 0.05 put the child at (-0.1, -0.05, 0).
                if (EmbeddedAssets.Exists(ground))
                {
                    foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                        if (!mr.transform.IsChildOf(attach)) mr.enabled = false;
                    var child = new GameObject("MagicArmorGround") { layer = prefab.layer };
                    child.transform.SetParent(prefab.transform, false);
                    var mesh2 = EmbeddedAssets.LoadMesh(ground, who + "_ground");
                    if (TwoSided(stem)) mesh2 = CleanArmor.DoubleSided(mesh2);
                    child.AddComponent<MeshFilter>().sharedMesh = mesh2;
                    child.AddComponent<MeshRenderer>().sharedMaterial = mat;
                    // centred on the prefab, with the mesh's lowest point at the origin
                    child.transform.localPosition = new Vector3(-mesh2.bounds.center.x, -mesh2.bounds.min.y, -mesh2.bounds.center.z);
                }
                return true;
            }
            catch (System.Exception e)
            {
                Log.Error($"{who}: could not load armor '{stem}', keeping the placeholder. {e}");
                return false;
            }
        }

        /// <summary>
        /// Not doubled when cloth is on and the piece has its own cloth asset.
        /// </summary>
        private static bool TwoSided(string stem)
            => CleanArmor.DoubleSide.Contains(stem) && !(CleanArmor.Cloth && EmbeddedAssets.Exists(stem + "_cloth.gz"));

        /// <summary>Fresh material: vanilla shader + its own textures kept (glow maps etc), our albedo/normal/metal bound on top, our own emission.
        /// With <paramref name="shader"/> the material is that shader fresh, nothing of the host's copied in.</summary>
        internal static Material MakeMaterial(Transform from, string stem, string who, float emission, Shader shader = null)
        {
            Material mat;
            // Set only when the body shader was replaced by the armor-shader material. It decides
            // the matte step below and is logged as swapped.
            var recoloured = false;
            if (shader != null)
            {
                mat = new Material(shader) { name = who + "_mat" };
            }
            else
            {
                var src = from.GetComponentsInChildren<Renderer>(true)
                    .FirstOrDefault(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && r.sharedMaterial != null);
                if (src == null) { Log.Warn(who + ": no vanilla material to copy"); return null; }
                var source = src.sharedMaterial;
                if (IsBodyShader(source) && !KeepBodyShader.Contains(stem))
                {
                    // the body shader draws a hide overlay over the piece, so the copy is drawn with an ordinary
                    // armor shader instead
                    Material armorMat = ArmorShaderMaterial();
                    if (armorMat != null)
                    {
                        source = armorMat;
                        recoloured = true;
                        Log.Verbose(who + ": drawn with the armor shader (" + armorMat.shader.name
                            + ") instead of the vanilla piece's body shader (no hide overlay)");
                    }
                    else
                    {
                        Log.Warn(who + ": no armor-shader material found; emptying the body shader's hide layers instead");
                    }
                }
                // When swapped, the copy is made from the other armor piece's material, so its
                // textures come from that piece.
                mat = new Material(source) { name = who + "_mat" };
                // armor pieces drop every vanilla texture but the four that are bound below
                if (stem.StartsWith("arm_") && !KeepBodyShader.Contains(stem))
                    foreach (var prop in mat.GetTexturePropertyNames())
                        if (prop != "_MainTex" && prop != "_BumpMap" && prop != "_MetallicGlossMap"
                            && prop != "_EmissionMap" && mat.GetTexture(prop) != null)
                            mat.SetTexture(prop, null);
            }
            // The albedo is always bound, on the explicit-shader path as well.
            mat.mainTexture = EmbeddedAssets.LoadTexture(stem + "_albedo.jpg", false);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_BumpMap") && EmbeddedAssets.Exists(stem + "_normal.jpg"))
            {
                mat.SetTexture("_BumpMap", EmbeddedAssets.LoadTexture(stem + "_normal.jpg", true));
                mat.EnableKeyword("_NORMALMAP");
            }
            else if (mat.HasProperty("_BumpMap"))
            {
                // no embedded normal map: the vanilla one does not fit the new mesh
                mat.SetTexture("_BumpMap", null);
                mat.DisableKeyword("_NORMALMAP");
            }
            if (mat.HasProperty("_MetallicGlossMap") && EmbeddedAssets.Exists(stem + "_metal.png"))
            {
                mat.SetTexture("_MetallicGlossMap", EmbeddedAssets.LoadTexture(stem + "_metal.png", true));
                mat.EnableKeyword("_METALLICGLOSSMAP");
                // the map is held at full strength
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 1f);
                if (mat.HasProperty("_MetalColor")) mat.SetColor("_MetalColor", Color.white);
            }
            // a piece swapped to the armor shader without its own metal map goes matte
            if (recoloured && !EmbeddedAssets.Exists(stem + "_metal.png")) MakeMatte(mat);
            // This runs after the metal-map block, so a stem in Matte ends with metal at 0 even
            // when it has its own metal map.
            if (Matte.Contains(stem)) MakeMatte(mat);
            if (mat.HasProperty("_EmissionMap") && EmbeddedAssets.Exists(stem + "_emit.jpg"))
            {
                mat.SetTexture("_EmissionMap", EmbeddedAssets.LoadTexture(stem + "_emit.jpg", false));
                mat.SetColor("_EmissionColor", Color.white * emission);
                mat.EnableKeyword("_EMISSION");
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else if (mat.HasProperty("_EmissionMap"))
            {
                // no embedded glow map: no emission at all
                mat.SetTexture("_EmissionMap", null);
                // Black emission together with no map leaves the piece without any glow.
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            }
            var kept = new List<string>();
            foreach (var prop in mat.GetTexturePropertyNames())
            {
                if (prop == "_MainTex" || prop == "_BumpMap" || prop == "_MetallicGlossMap" || prop == "_EmissionMap")
                    continue;
                var tex = mat.GetTexture(prop);
                if (tex != null) kept.Add(prop + "=" + tex.name);
            }
            Log.Verbose(who + ": material " + mat.name + " (" + mat.shader.name + "); vanilla textures kept: "
                + (kept.Count == 0 ? "none" : string.Join(", ", kept)));
            var m = new List<string>();
            foreach (var p in new[] { "_Metallic", "_Glossiness", "_MetalGloss" })
                if (mat.HasProperty(p)) m.Add(p + "=" + mat.GetFloat(p).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (mat.HasProperty("_MetalColor")) m.Add("_MetalColor=" + mat.GetColor("_MetalColor"));
            Log.Verbose($"{who}: material values {(m.Count == 0 ? "none" : string.Join(", ", m))}; swapped={recoloured}, matte={Matte.Contains(stem)}, keywords: {string.Join(" ", mat.shaderKeywords)}");
            if (stem.StartsWith("arm_"))
                Fx.ArmorDiagCommand.LogAtLoad(mat);
            return mat;
        }

        /// <summary>True for the player body shader: a material with chest or legs texture properties, or the "Custom/Player" shader.</summary>
        private static bool IsBodyShader(Material m)
        {
            if (m == null) return false;
            if (m.HasProperty("_ChestTex") || m.HasProperty("_LegsTex")) return true;
            return m.shader != null && m.shader.name == "Custom/Player";
        }

        private static Material armorShaderMaterial;

        /// <summary>The first non-body material on a vanilla armor piece's attach_skin renderers, cached after
        /// the first hit, null if none could be found.</summary>
        private static Material ArmorShaderMaterial()
        {
            // Only a found material is cached. While none is found, every call searches the listed
            // prefabs again, in the listed order.
            if (armorShaderMaterial != null) return armorShaderMaterial;
            foreach (var n in new[] { "ArmorIronLegs", "ArmorIronChest", "ArmorBronzeLegs", "ArmorPaddedGreaves", "ArmorWolfLegs" })
            {
                var go = Fx.SpellFx.Vanilla(n);
                var att = go?.transform.Find("attach_skin");
                if (att == null) continue;
                foreach (var smr in att.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Materials on the body shader are passed over, so the result is never one
                    // that IsBodyShader accepts.
                    if (smr.sharedMaterial != null && !IsBodyShader(smr.sharedMaterial))
                        return armorShaderMaterial = smr.sharedMaterial;
                }
            }
            return null;
        }

        /// <summary>Flat non-metal finish: every metal and smoothness property the shaders carry goes to 0,
        /// specular highlights and glossy reflections off.</summary>
        internal static void MakeMatte(Material m)
        {
            // The specular and reflection toggles are set both as floats and, below, as keywords,
            // covering shaders that read either one.
            foreach (var prop in new[] { "_Metallic", "_Glossiness", "_GlossMapScale", "_Smoothness", "_MetalGloss",
                                         "_SpecularHighlights", "_GlossyReflections" })
                if (m.HasProperty(prop)) m.SetFloat(prop, 0f);
            if (m.HasProperty("_MetalColor")) m.SetColor("_MetalColor", Color.black);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", Color.black);
            m.DisableKeyword("_SPECGLOSSMAP");
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
        }

        /// <summary>Inventory icon from the embedded PNG; false keeps placeholder icon.</summary>
        /// <param name="iconFile">Optional separate icon file name.</param>
        public static bool SetIcon(ItemDrop drop, string stem, string iconFile = null)
        {
            var sprite = EmbeddedAssets.LoadSprite(iconFile ?? stem + "_icon.png");
            if (sprite == null) return false;
            // Every icon variant is replaced by this one sprite.
            drop.m_itemData.m_shared.m_icons = new[] { sprite };
            return true;
        }
    }
}
