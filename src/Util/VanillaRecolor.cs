/*
 * Recolours copied equipment by repainting the pixels of its colour textures and icons into a
 * named palette. ProfileFor picks a Profile of hue bands and thresholds from the prefab name;
 * ApplyRenderers clones each material through Mesh, and Paint repaints only chest and legs maps.
 * Repaint reads each texture back from the GPU and runs Map on its pixels, which sorts every pixel
 * into soft masks for dark metal, pale trim, cloth and accent, stretches brightness per class,
 * then blends palette colours. Results are cached in two static dictionaries keyed by palette,
 * profile, source instance id and tint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Util
{
    /// <summary>
    /// Turns a copied equipment prefab into an original-looking robe. Trim stays trim, leather stays
    /// leather, metal stays metal, and the crimson or green fabric becomes the set's colour. No new art.
    /// </summary>
    internal static class VanillaRecolor
    {
        /// <summary>
        /// Order matters: the Ashlands test runs first, so a name containing "Mage" and ending in
        /// "_Ashlands" gets AshMage, not Mage; any name matching none of the tests falls through to
        /// Generic.
        /// </summary>
        internal static Profile ProfileFor(string prefab)
        {
            // A null prefab name becomes empty and so ends at Generic.
            string p = prefab ?? "";
            if (p.Contains("Mage") && p.EndsWith("_Ashlands")) return AshMage;
            if (p == "HelmetMage" || p == "ArmorMageChest" || p == "ArmorMageLegs") return Mage;
            if (p.Contains("TrollLeather")) return Troll;
            if (p.Contains("Fenring")) return Fenring;
            return Generic;
        }

        public static void ApplyRenderers(Transform root, Palette p, Profile f)
        {
            if (root == null || p == null) return;
            // The true argument includes inactive children, so disabled parts are recoloured too.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // The array is edited and written back whole, because changing elements of the
                // sharedMaterials copy alone does not reach the renderer.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null) mats[i] = Mesh(mats[i], p, f);
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Used for both materials and textures; the tint is part of the key because Mesh bakes the
        /// material's _Color into the repainted texture, so one texture under two tints needs two
        /// results.
        /// </summary>
        private static string Key(UnityEngine.Object o, Palette p, Profile f, Color tint) =>
            p.Name + ":" + f.Name + ":" + o.GetInstanceID() + ":" + tint;

        private static Material Mesh(Material src, Palette p, Profile f)
        {
            // The source tint is read before cloning so it can be multiplied into the pixels in
            // Map.
            Color tint = src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            string key = Key(src, p, f, tint);
            if (Mats.TryGetValue(key, out Material cached)) return cached;
            var m = new Material(src) { name = src.name + "_" + p.Name };
            // Materials whose shader name contains "Player" are cloned and cached but left
            // unpainted.
            if (m.shader != null && m.shader.name.Contains("Player"))
            {
                Mats[key] = m;
                return m;
            }
            foreach (string prop in m.GetTexturePropertyNames())
            {
                // Normal, mask, emission and similar maps are skipped so only albedo-like textures
                // change.
                if (!IsColourTexture(prop)) continue;
                Texture2D t = Repaint(m.GetTexture(prop), p, f, tint);
                // A null result means the read-back failed, so the clone keeps the vanilla
                // texture.
                if (t != null) m.SetTexture(prop, t);
            }
            // The tint now lives in the pixels, so _Color is reset to white to avoid applying it
            // twice.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_EmissionColor"))
            {
                Color e = m.GetColor("_EmissionColor");
                // Emission is replaced only where the source already glowed; its strongest
                // channel, capped at 2, scales the palette glow, e.g. an emission of (0.8, 0.2, 0)
                // gives Glow × 0.8.
                float lum = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                if (lum > 0.01f) m.SetColor("_EmissionColor", p.Glow * Mathf.Min(lum, 2f));
            }
            ModelSwap.MakeMatte(m);
            Mats[key] = m;
            return m;
        }

        public static Material Paint(Material src, Palette p, Profile f)
        {
            if (src == null || p == null) return src;
            // The "paint:" prefix keeps these entries apart from Mesh entries for the same
            // material, and a white tint means the source _Color is not baked in.
            string key = "paint:" + Key(src, p, f, Color.white);
            if (Mats.TryGetValue(key, out Material cached)) return cached;
            // Only repaint the chest and legs colour maps.
            var m = new Material(src) { name = src.name + "_" + p.Name };
            foreach (string prop in m.GetTexturePropertyNames())
            {
                string low = prop.ToLowerInvariant();
                if (!low.Contains("chest") && !low.Contains("legs")) continue;
                if (!IsColourTexture(prop)) continue;
                Texture2D t = Repaint(m.GetTexture(prop), p, f, Color.white);
                if (t != null) m.SetTexture(prop, t);
            }
            ModelSwap.MakeMatte(m);
            Mats[key] = m;
            return m;
        }

        private static bool IsColourTexture(string prop)
        {
            string low = prop.ToLowerInvariant();
            // A property is a colour map unless its lowercased name contains one of these words,
            // so "_MainTex" passes and "_BumpMap" is skipped.
            return !(low.Contains("bump") || low.Contains("normal") || low.Contains("metal")
                || low.Contains("emis") || low.Contains("mask") || low.Contains("noise")
                || low.Contains("ramp") || low.Contains("detail") || low.Contains("occlusion"));
        }

        public static void Icons(ItemDrop.ItemData.SharedData s, Palette p, Profile f)
        {
            if (s?.m_icons == null || p == null) return;
            for (int i = 0; i < s.m_icons.Length; i++)
            {
                Sprite sp = s.m_icons[i];
                if (sp == null) continue;
                try
                {
                    // Read copies the whole atlas texture; only the sprite's rectangle is then
                    // cropped out, and the full copy is destroyed.
                    Texture2D src = Read(sp.texture);
                    if (src == null) continue;
                    Rect r = sp.textureRect;
                    int x = Mathf.RoundToInt(r.x), y = Mathf.RoundToInt(r.y);
                    int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                    var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = sp.name + "_" + p.Name };
                    t.SetPixels(src.GetPixels(x, y, w, h));
                    UnityEngine.Object.Destroy(src);
                    Color32[] px = t.GetPixels32();
                    Map(px, p, f, Color.white);
                    t.SetPixels32(px);
                    t.Apply();
                    // The new sprite spans the whole cropped texture with a centred pivot and
                    // keeps the original pixels-per-unit.
                    s.m_icons[i] = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), sp.pixelsPerUnit);
                }
                catch (Exception ex)
                {
                    // Any failure leaves that slot's original sprite in place and moves on to the
                    // next icon.
                    Log.Warn(p.Name + " icon: kept the vanilla one (" + ex.Message + ")");
                }
            }
        }

        private static Texture2D Read(Texture src)
        {
            if (src == null) return null;
            int w = src.width, h = src.height;
            // Blitting into a temporary sRGB render texture and reading it back lets pixels be
            // copied even from textures not marked readable.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = src.wrapMode;
            t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            // The previously active render texture is restored so other rendering is not left
            // pointing at the temporary one.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // The texture is returned without Apply; callers edit the pixels and upload them
            // afterwards.
            return t;
        }

        private static Texture2D Repaint(Texture src, Palette p, Profile f, Color tint)
        {
            if (src == null) return null;
            string key = Key(src, p, f, tint);
            if (Done.TryGetValue(key, out Texture2D cached)) return cached;
            try
            {
                Texture2D t = Read(src);
                t.name = src.name + "_" + p.Name;
                Color32[] px = t.GetPixels32();
                Map(px, p, f, tint);
                t.SetPixels32(px);
                t.Apply(updateMipmaps: true);
                Done[key] = t;
                return t;
            }
            catch (Exception ex)
            {
                Log.Warn(p.Name + ": could not repaint " + src.name + ", keeping vanilla. " + ex.Message);
                // A failure is cached as null, so the same texture is not retried and later calls
                // also keep the vanilla map.
                Done[key] = null;
                return null;
            }
        }

        // ---------------------------------------------------------------- mapper

        private static readonly Profile Mage = new Profile { Name = "mage", Hue = 0f, Width = 0.05f, MinSat = 0.45f, Contrast = 0.85f };
        /// <summary>
        /// Hues here are fractions of the colour wheel as returned by Color.RGBToHSV.
        /// </summary>
        private static readonly Profile AshMage = new Profile { Name = "ashmage", Hue = 0.56f, Width = 0.08f, MinSat = 0.15f, Hue2 = 0.12f, Width2 = 0.04f, Contrast = 0.55f, GreyCloth = true };
        private static readonly Profile Troll = new Profile { Name = "troll", Hue = 0.57f, Width = 0.08f, MinSat = 0.2f };
        private static readonly Profile Fenring = new Profile { Name = "fenring", Hue = 0.57f, Width = 0.08f, MinSat = 0.2f, DarkLo = 0.03f, DarkHi = 0.07f };
        private static readonly Profile Generic = new Profile { Name = "generic", Hue = 0f, Width = 0.5f, MinSat = 0.2f, Contrast = 0.85f };

        /// <summary>
        /// Describes how to classify source pixels; Palette says what colours each class becomes.
        /// </summary>
        internal sealed class Profile
        {
            public string Name;
            /// <summary>
            /// Centre of the main cloth hue band and its half-width in hue distance.
            /// </summary>
            public float Hue;
            public float Width = 0.08f;
            /// <summary>
            /// Saturation around which the cloth band fades in.
            /// </summary>
            public float MinSat = 0.2f;
            /// <summary>
            /// Values below DarkLo count fully as metal, above DarkHi not at all.
            /// </summary>
            public float DarkLo = 0.08f, DarkHi = 0.16f;
            /// <summary>
            /// Scales the cloth and secondary shading around their midpoint; 1 keeps the full
            /// stretched range.
            /// </summary>
            public float Contrast = 1f;
            /// <summary>
            /// A second cloth band, used only when Width2 is above zero.
            /// </summary>
            public float Hue2, Width2;
            /// <summary>
            /// A negative AccentHue turns the accent mask off.
            /// </summary>
            public float AccentHue = -1f;
            public float AccentWidth = 0.05f;
            /// <summary>
            /// When set, low-saturation pixels also count as cloth.
            /// </summary>
            public bool GreyCloth;
        }

        private static readonly Dictionary<string, Texture2D> Done = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

        /// <summary>
        /// Target colours: cloth and secondary shades are chosen by brightness, trim and metal
        /// replace pale and dark pixels, and Glow replaces existing emission.
        /// </summary>
        internal sealed class Palette
        {
            public string Name;
            public Color ClothDark, ClothLight;
            public Color SecDark, SecLight;
            public Color TrimDark, TrimLight;
            public Color Metal, Accent, Glow;
        }

        private static float SmoothStep(float e0, float e1, float x)
        {
            // Standard cubic ease; t is clamped, so x below e0 gives 0 and above e1 gives 1.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Distance on the hue circle, wrapping past 1: h = 0.95 and c = 0.05 give 0.1, not 0.9.
        /// </summary>
        private static float HueDist(float h, float c) { float d = Mathf.Abs(h - c); return Mathf.Min(d, 1f - d); }

        /// <summary>
        /// Soft mask between 0 and 1. For Mage (hue 0, width 0.05, minSat 0.45) a pixel with h =
        /// 0.97 and s = 0.6 scores 1, while h = 0.08 scores 0.
        /// </summary>
        private static float Band(float h, float s, float hue, float width, float minSat) =>
            SmoothStep(minSat - 0.08f, minSat + 0.04f, s) * (1f - SmoothStep(width - 0.02f, width + 0.03f, HueDist(h, hue)));

        /// <summary>Stretch window from the 5th to the 95th percentile of a value histogram,
        /// widened to at least a quarter of the range.</summary>
        private static void Stretch(int[] hist, out float lo, out float hi)
        {
            int total = 0;
            for (int i = 0; i < 256; i++) total += hist[i];
            // With under 16 samples there is no useful histogram, so a fixed 0.15 to 0.85 window
            // is used.
            if (total < 16) { lo = 0.15f; hi = 0.85f; return; }
            float t5 = 0.05f * total, t95 = 0.95f * total;
            int c = 0, a = -1, b = 255;
            for (int i = 0; i < 256; i++)
            {
                c += hist[i];
                if (a < 0 && c >= t5) a = i;
                if (c >= t95) { b = i; break; }
            }
            lo = a / 255f; hi = b / 255f;
            // A narrow window is widened about its middle, e.g. 0.4 to 0.5 becomes 0.325 to 0.575,
            // so flat areas are not stretched into harsh contrast.
            if (hi - lo < 0.25f) { float m = (hi + lo) * 0.5f; lo = m - 0.125f; hi = m + 0.125f; }
        }

        internal static void Map(Color32[] px, Palette p, Profile f, Color tint)
        {
            int n = px.Length;
            var val = new float[n]; var drk = new float[n]; var lea = new float[n]; var cloth = new float[n]; var acc = new float[n];
            var hc = new int[256]; var hs = new int[256];
            for (int i = 0; i < n; i++)
            {
                Color c = px[i];
                // Pixels are first multiplied by the material tint so the masks judge the colour
                // as it was rendered.
                var t = new Color(Mathf.Clamp01(c.r * tint.r), Mathf.Clamp01(c.g * tint.g), Mathf.Clamp01(c.b * tint.b));
                Color.RGBToHSV(t, out float h, out float s, out float v);
                val[i] = v;
                drk[i] = 1f - SmoothStep(f.DarkLo, f.DarkHi, v);
                // Pale, low-saturation pixels form the trim mask.
                lea[i] = (1f - SmoothStep(0.14f, 0.26f, s)) * SmoothStep(0.58f, 0.72f, v);
                float cl = Band(h, s, f.Hue, f.Width, f.MinSat);
                if (f.Width2 > 0f) cl = Mathf.Max(cl, Band(h, s, f.Hue2, f.Width2, f.MinSat));
                if (f.GreyCloth) cl = Mathf.Max(cl, 1f - SmoothStep(0.1f, 0.22f, s));
                cloth[i] = cl;
                acc[i] = f.AccentHue >= 0f ? Band(h, s, f.AccentHue, f.AccentWidth, 0.45f) : 0f;
                // Only mostly opaque pixels that are neither metal nor trim feed the histograms,
                // sorted into cloth or secondary by the cloth mask.
                if (px[i].a > 127 && drk[i] < 0.5f && lea[i] < 0.5f)
                {
                    // Value rounds to a bin, e.g. 0.5 goes to 128.
                    int b = Mathf.Clamp((int)(v * 255f + 0.5f), 0, 255);
                    if (cl >= 0.5f) hc[b]++; else hs[b]++;
                }
            }
            Stretch(hc, out float cLo, out float cHi);
            Stretch(hs, out float sLo, out float sHi);
            for (int i = 0; i < n; i++)
            {
                float v = val[i];
                // Brightness is stretched to 0..1 within the class window, then squeezed by
                // Contrast around 0.5: v at the window top with Contrast 0.85 gives 0.925.
                Color sec = Color.Lerp(p.SecDark, p.SecLight, 0.5f +
                    (Mathf.Clamp01((v - sLo) / (sHi - sLo)) - 0.5f) * f.Contrast);
                Color cl = Color.Lerp(p.ClothDark, p.ClothLight, 0.5f +
                    (Mathf.Clamp01((v - cLo) / (cHi - cLo)) - 0.5f) * f.Contrast);
                // Color.Lerp clamps, so any value below 0.62 takes TrimDark.
                Color tr = Color.Lerp(p.TrimDark, p.TrimLight, (v - 0.62f) / 0.38f);
                Color ac = p.Accent * (0.55f + 0.7f * v);
                // Metal brightens fast with value, e.g. v = 0.05 gives Metal × 0.75.
                Color mt = p.Metal * (0.6f + 3.0f * v);
                // Masks are layered over the secondary colour in a fixed order, so later ones win:
                // cloth, then trim, accent and finally metal.
                Color o = sec;
                o += (cl - o) * cloth[i];
                o += (tr - o) * lea[i];
                o += (ac - o) * acc[i];
                o += (mt - o) * drk[i];
                // Alpha is copied unchanged so cut-outs and transparency keep their shape.
                px[i] = new Color32(
                    (byte)(Mathf.Clamp01(o.r) * 255f + 0.5f),
                    (byte)(Mathf.Clamp01(o.g) * 255f + 0.5f),
                    (byte)(Mathf.Clamp01(o.b) * 255f + 0.5f),
                    px[i].a);
            }
        }
    }
}
