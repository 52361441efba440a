using System.Collections.Generic;
using Jotunn.Entities;
using TelneNia.Util;
using UnityEngine;

namespace TelneNia.Biomes.Plains
{
    /// <summary>
    /// Pours the Plains' sun over a set's own handiwork: every saturated dye is re-hued
    /// into wheat and gold, and its dark hardware comes out near-black metal.
    ///
    /// It is recolouring the texture rather than assigning a flat colour, so the linen's
    /// own weave and shading survive; only the dyes change.
    /// Cached per source texture, so every model carrying the same cloth comes out
    /// the same.
    /// </summary>
    internal static class SunRecolor
    {
        /// <summary>
        /// Repainted textures, keyed by the source texture's instance ID. A null entry records a
        /// failed repaint, so it is never retried.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Done = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Mesh and Paint share this cache, keyed by the source material's ID. A material reaching
        /// both returns whichever copy was made first.
        /// </summary>
        private static readonly Dictionary<int, Material> Mats = new Dictionary<int, Material>();

        // The palette every pixel is mapped into: cream and wheat for the cloth, two
        // golds for the pale accents, and a near-black metal for the dark hardware.
        private static readonly Color Cream = new Color(0.93f, 0.84f, 0.63f);
        private static readonly Color Wheat = new Color(0.58f, 0.42f, 0.18f);
        private static readonly Color GoldDark = new Color(0.52f, 0.36f, 0.1f);
        private static readonly Color GoldLight = new Color(1f, 0.84f, 0.42f);
        private static readonly Color Metal = new Color(0.13f, 0.12f, 0.11f);

        public static void Apply(CustomItem item)
        {
            if (item?.ItemPrefab == null) return;

            // Every mesh and skinned mesh on the prefab gets a repainted, matte copy of
            // its materials.
            foreach (Renderer r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, line and other renderers keep their own materials.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // sharedMaterials returns a copy of the array, so the edited slots only take
                // effect when assigned back below.
                Material[] slots = r.sharedMaterials;
                for (int i = 0; i < slots.Length; i++)
                    if (slots[i] != null) slots[i] = Mesh(slots[i]);
                r.sharedMaterials = slots;
            }

            // The armour material painted onto the worn body is repainted too.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // Items with no body overlay have no armour material, and nothing is repainted for
            // them.
            if (shared.m_armorMaterial != null)
                shared.m_armorMaterial = Paint(shared.m_armorMaterial);
        }

        // A copy of the material with every colour texture repainted, the base colour
        // reset to white, the glow gilded and the surface made matte.
        private static Material Mesh(Material src)
        {
            if (Mats.TryGetValue(src.GetInstanceID(), out Material existing)) return existing;

            // This works on a copy, so the vanilla material other items use keeps its look.
            Material m = new Material(src) { name = src.name + "_sunscorched" };
            foreach (string prop in m.GetTexturePropertyNames())
            {
                if (!IsColourTexture(prop)) continue;
                Texture2D t = Repaint(m.GetTexture(prop));
                if (t != null) m.SetTexture(prop, t);
            }
            // White stops the old tint from multiplying over the repainted texture.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            Gild(m);
            ModelSwap.MakeMatte(m);

            Mats[src.GetInstanceID()] = m;
            return m;
        }

        // The body material: only the chest and legs textures that read as a colour are
        // repainted, while their normal maps are left alone, or the hide would lose its
        // stitching ridges.
        private static Material Paint(Material src)
        {
            if (Mats.TryGetValue(src.GetInstanceID(), out Material existing)) return existing;

            Material m = new Material(src) { name = src.name + "_sunscorched" };
            foreach (string prop in m.GetTexturePropertyNames())
            {
                string p = prop.ToLowerInvariant();
                // Only properties naming chest or legs are touched. Every other slot of the body
                // material keeps its vanilla texture.
                if (!p.Contains("chest") && !p.Contains("legs")) continue;
                if (!IsColourTexture(prop)) continue;
                Texture2D t = Repaint(m.GetTexture(prop));
                if (t != null) m.SetTexture(prop, t);
            }
            ModelSwap.MakeMatte(m);

            Mats[src.GetInstanceID()] = m;
            return m;
        }

        // Normal, bump, mask and other data maps must be skipped or the relief flattens.
        private static bool IsColourTexture(string prop)
        {
            // This is a substring test. "_MetallicGlossMap" contains "metal" and "_EmissionMap"
            // contains "emis", so both are skipped.
            string p = prop.ToLowerInvariant();
            return !p.Contains("bump") && !p.Contains("normal") && !p.Contains("metal")
                && !p.Contains("emis") && !p.Contains("mask") && !p.Contains("noise")
                && !p.Contains("ramp") && !p.Contains("detail") && !p.Contains("occlusion");
        }

        // Where the art carries its own glow, that glow turns sun-gold at the same
        // strength, capped at 2.
        private static void Gild(Material m)
        {
            if (!m.HasProperty("_EmissionColor")) return;
            Color e = m.GetColor("_EmissionColor");
            // Strength is the brightest channel. For example, (3, 1, 0) gives 3, which is capped
            // at 2, so the glow becomes SunGlow × 2. Anything at 0.01 or below counts as no glow
            // and stays as it is.
            float max = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
            if (max > 0.01f) m.SetColor("_EmissionColor", Plains.SunGlow * Mathf.Min(max, 2f));
        }

        public static void Icon(CustomItem item)
        {
            ItemDrop.ItemData.SharedData shared = item?.ItemDrop?.m_itemData?.m_shared;
            // No item or no icon array leaves the icons untouched.
            if (shared?.m_icons == null) return;

            for (int i = 0; i < shared.m_icons.Length; i++)
            {
                Sprite src = shared.m_icons[i];
                if (src == null) continue;
                try
                {
                    // This reads the whole atlas, then crops it to the sprite's own rect.
                    Texture2D read = Read(src.texture);
                    if (read == null) continue;
                    Rect sr = src.textureRect;
                    // textureRect is in atlas pixels, rounded to whole pixels for GetPixels.
                    int x = Mathf.RoundToInt(sr.x), y = Mathf.RoundToInt(sr.y);
                    int w = Mathf.RoundToInt(sr.width), h = Mathf.RoundToInt(sr.height);

                    Texture2D icon = new Texture2D(w, h, TextureFormat.RGBA32, false)
                    { name = src.name + "_sunscorched" };
                    // If the rect falls outside the readable copy, this throws. The catch below
                    // then keeps the original sprite.
                    icon.SetPixels(read.GetPixels(x, y, w, h));
                    // The full-atlas copy is freed at once. Only the crop is kept.
                    Object.Destroy(read);

                    Color32[] px = icon.GetPixels32();
                    for (int p = 0; p < px.Length; p++) px[p] = Map(px[p]);
                    icon.SetPixels32(px);
                    icon.Apply();

                    // The new sprite spans the whole cropped texture with its pivot centred.
                    // Keeping the source's pixelsPerUnit keeps the icon's size.
                    shared.m_icons[i] = Sprite.Create(icon, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
                }
                catch (System.Exception e)
                {
                    // On any failure, this slot keeps its original sprite, and the other slots
                    // still go through.
                    Log.Warn("Sunscorched icon: kept the vanilla one (" + e.Message + ")");
                }
            }
        }

        // Atlases and most icons are compressed and non-writable, so a CPU pass has to go
        // through a render texture and back.
        private static Texture2D Read(Texture src)
        {
            if (src == null) return null;
            int w = src.width, h = src.height;
            // Blitting into an uncompressed ARGB32 render texture lets compressed or non-readable
            // sources be read on the CPU. sRGB keeps the colours read back as they are shown.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is restored afterwards, so later rendering is not left
            // pointing at the temporary one.
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            // ReadPixels copies from RenderTexture.active, so this assignment must come first.
            RenderTexture.active = rt;

            // It is created with mipmaps, so Apply(true) in Repaint can rebuild them.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = src.wrapMode;
            t.ReadPixels(new Rect(0, 0, w, h), 0, 0);

            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return t;
        }

        private static Texture2D Repaint(Texture src)
        {
            if (src == null) return null;
            // A cached null also returns null. The caller then keeps the vanilla texture.
            if (Done.TryGetValue(src.GetInstanceID(), out Texture2D existing)) return existing;

            try
            {
                Texture2D t = Read(src);
                t.name = src.name + "_sunscorched";
                Color32[] px = t.GetPixels32();
                for (int i = 0; i < px.Length; i++) px[i] = Map(px[i]);
                t.SetPixels32(px);
                // Apply(true) uploads the pixels and regenerates the mip levels.
                t.Apply(true);
                Done[src.GetInstanceID()] = t;
                return t;
            }
            catch (System.Exception e)
            {
                Log.Warn("Sunscorched: could not repaint " + src.name + ", keeping vanilla. " + e.Message);
                Done[src.GetInstanceID()] = null;
                return null;
            }
        }

        // The one colour rule shared by the texture and the icon passes.
        internal static Color32 Map(Color32 c32)
        {
            // Color32 converts from 0..255 to 0..1, so h, s and v below all lie in 0..1.
            Color c = c32;
            Color.RGBToHSV(c, out float h, out float s, out float v);

            // Very dark pixels become near-black metal; pale, unsaturated ones turn gold;
            // saturated reds run into ruddy wheat; the remaining greys split into metal
            // or pale wheat by brightness, and every other hue runs from wheat to cream.
            bool warm = h < 0.11f || h > 0.86f;

            // Order decides the result: the first matching branch wins. A dark red (v < 0.14)
            // becomes metal, not wheat. The grey branch only sees pixels with v ≤ 0.62, because
            // brighter greys were already gilded. "Warm" is hue below 0.11 or above 0.86, reds
            // wrapping round 0.
            Color mapped;
            // For example, v = 0.1 gives Metal × 0.87, and v just under 0.14 gives about Metal ×
            // 1.0. For the pale branch, v = 0.81 lands halfway between GoldDark and GoldLight.
            if (v < 0.14f) mapped = Metal * (0.55f + 3.2f * v);             // dark hardware, the quilting, the tassel
            else if (s < 0.24f && v > 0.62f) mapped = Color.Lerp(GoldDark, GoldLight, Mathf.Clamp01((v - 0.62f) / 0.38f)); // vanilla's own gold and bone
            else if (warm && s >= 0.24f) mapped = Color.Lerp(Wheat, Cream, Mathf.Clamp01((v - 0.12f) / 0.62f)); // red: ruddy wheat
            else if (s < 0.24f) mapped = (v < 0.38f ? Metal * (0.7f + 1.8f * v) : Color.Lerp(Wheat, Cream, Mathf.Clamp01((v - 0.38f) / 0.5f)) * 0.9f); // vanilla's near-black and near-white accessory hardware
            else mapped = Color.Lerp(Wheat, Cream, Mathf.Clamp01((v - 0.15f) / 0.7f)) * 0.95f;  // the cloth: wheat to cream

            // Alpha is kept, so cut-out and transparent edges stay where they were.
            mapped.a = c.a;
            return mapped;
        }
    }
}
