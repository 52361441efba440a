using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TelneNia.Fx;
using UnityEngine;

namespace TelneNia.Util
{
    /// <summary>
    /// The mod's own armour models: two-sided meshes, the body paint under a fitted piece, and the cloth
    /// settings and specs of the robes.
    /// </summary>
    internal static class CleanArmor
    {
        private static ConfigEntry<bool> _cloth;
        private static readonly Dictionary<string, ConfigEntry<bool>> RobeEntries = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<string, Material> Paints = new Dictionary<string, Material>();

        /// <summary>Stems whose models are drawn from both sides (doubled unless their own cloth takes over).</summary>
        public static readonly HashSet<string> DoubleSide = new HashSet<string>();

        /// <summary>The global armour-cloth switch, bound on first read; a robe's cloth needs it too.</summary>
        public static bool Cloth => (_cloth ??= Cfg.B("Visuals", "ArmorClothPhysics", true,
            "Hoods, capes and robe skirts of this mod's armour hang as cloth and sway with you. Off: they stay rigid on the body.",
            false, true)).Value;

        /// <summary>A set's RobeClothPhysics switch, read anew on each call so a change applies on the next equip.</summary>
        public static bool RobeCloth(string section, string setName, string parts = null)
        {
            if (!RobeEntries.TryGetValue(section, out var e))
                RobeEntries[section] = e = Cfg.B(section, "RobeClothPhysics", true,
                    "Cloth physics on the " + setName + " robe" + (parts != null ? " (" + parts + ")" : "")
                    + ". Off: the robe wears its fitted model without cloth. Needs Visuals.ArmorClothPhysics.", false);
            return Cloth && e.Value;
        }

        /// <summary>The mesh stem ApplySkinned should use: the worn "_w" model when the cloth is off and one ships.</summary>
        public static string RobeMesh(string stem, bool clothOn) =>
            !clothOn && EmbeddedAssets.Exists(stem + "_w_skin.ymsh.gz") ? stem + "_w" : null;

        /// <summary>
        /// Every vertex twice, in the same order: the second half faces the other way (normals flipped,
        /// triangles wound backwards). The name stays, so settings keyed by mesh name still find it.
        /// </summary>
        public static Mesh DoubleSided(Mesh m)
        {
            int n = m.vertexCount;
            var d = new Mesh { name = m.name };
            if (2 * n > 65000) d.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            d.vertices = Twice(m.vertices, v => v);
            var nr = m.normals;
            if (nr != null && nr.Length == n) d.normals = Twice(nr, v => -v);
            var tg = m.tangents;
            if (tg != null && tg.Length == n) d.tangents = Twice(tg, t => new Vector4(t.x, t.y, t.z, -t.w));
            var uv = m.uv;
            if (uv != null && uv.Length == n) d.uv = Twice(uv, u => u);
            var bw = m.boneWeights;
            if (bw != null && bw.Length == n)
            {
                d.boneWeights = Twice(bw, b => b);
                d.bindposes = m.bindposes;
            }
            var t0 = m.triangles;
            var tris = new int[t0.Length * 2];
            for (int i = 0; i + 2 < t0.Length; i += 3)
            {
                tris[i] = t0[i]; tris[i + 1] = t0[i + 1]; tris[i + 2] = t0[i + 2];
                int j = t0.Length + i;
                tris[j] = t0[i] + n; tris[j + 1] = t0[i + 2] + n; tris[j + 2] = t0[i + 1] + n;
            }
            d.triangles = tris;
            d.RecalculateBounds();
            return d;
        }

        private static T[] Twice<T>(T[] a, System.Func<T, T> back) => a.Concat(a.Select(back)).ToArray();

        /// <summary>
        /// The body material under a fitted skinned piece: a plain vanilla armour paint whose chest (or legs)
        /// colour maps become a flat texture in the piece's average albedo colour, so the skin that shows
        /// between the piece and the body matches it. Null (bare body) when either is missing.
        /// </summary>
        public static Material BodyPaint(string stem, bool legs)
        {
            string key = stem + (legs ? "|legs" : "|chest");
            if (Paints.TryGetValue(key, out var cached)) return cached;
            Material src = (legs ? new[] { "ArmorLeatherLegs", "ArmorRagsLegs" } : new[] { "ArmorLeatherChest", "ArmorRagsChest" })
                .Select(n => SpellFx.Vanilla(n)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial)
                .FirstOrDefault(mat => mat != null);
            Material m = null;
            if (src != null && EmbeddedAssets.Exists(stem + "_albedo.jpg"))
            {
                try
                {
                    var px = EmbeddedAssets.LoadTexture(stem + "_albedo.jpg", false).GetPixels32();
                    long r = 0, g = 0, b = 0;
                    foreach (var p in px) { r += p.r; g += p.g; b += p.b; }
                    int c = System.Math.Max(1, px.Length);
                    var flat = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = stem + "_bodypaint" };
                    flat.SetPixels32(Enumerable.Repeat(new Color32((byte)(r / c), (byte)(g / c), (byte)(b / c), 255), 16).ToArray());
                    flat.Apply();
                    m = new Material(src) { name = stem + "_bodypaint" };
                    string part = legs ? "legs" : "chest";
                    foreach (var prop in m.GetTexturePropertyNames())
                    {
                        string low = prop.ToLowerInvariant();
                        if (low.Contains(part) && !low.Contains("bump") && !low.Contains("normal") && !low.Contains("metal") && !low.Contains("emis"))
                            m.SetTexture(prop, flat);
                    }
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                    ModelSwap.MakeMatte(m);
                }
                catch (System.Exception e)
                {
                    Log.Warn(stem + ": no body paint (" + e.Message + ")");
                    m = null;
                }
            }
            Log.Verbose(stem + ": body paint " + (m != null ? m.name : "none (bare body)"));
            Paints[key] = m;
            return m;
        }

        /// <summary>
        /// A robe's skirt: the whole worn mesh hangs as cloth from its pinned waist. hemScale scales the hem's
        /// travel (maxdist); thighR, calfR and footR are the leg collider radii; ground is the height of the
        /// floor plane under the feet (-1: none). boneRigid keeps the upper robe skinned, with bell sleeves
        /// of their own.
        /// </summary>
        public static ArmorCloth.Spec RobeSkirt(string clothFile, float hemScale, float thighR, float calfR, bool boneRigid,
            float footR = 0f, float ground = -1f, Dictionary<string, float> tune = null) =>
            new ArmorCloth.Spec
            {
                ClothFile = clothFile, Robe = true, Legs = true, Overlap = true,
                HemScale = hemScale, ThighR = thighR, CalfR = calfR, FootR = footR, Ground = ground,
                BoneRigid = boneRigid, SleeveCloth = boneRigid, Tune = tune,
            };

        /// <summary>A hood's cape: its stiffness (restore), its travel (maxDist), and the line freeAbove metres over
        /// the neck above which the hood stays pinned to the head.</summary>
        public static ArmorCloth.Spec RobeHood(string clothFile, float restore, float maxDist, float freeAbove) =>
            new ArmorCloth.Spec
            {
                ClothFile = clothFile, Robe = true, Hood = true, Shoulders = true,
                HoodRestore = restore, HoodMaxDist = maxDist, HoodFreeAbove = freeAbove,
            };

        /// <summary>Tuning overrides of the mage robes: their damping (-1: the vanilla cape's, scaled).</summary>
        public static Dictionary<string, float> MageTune(float damping) =>
            new Dictionary<string, float> { { "damping", damping } };
    }
}
