using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Util
{
    /// <summary>Prefab surgery helpers for turning vanilla equipment pieces into magic look-alikes.</summary>
    internal static class Placeholder
    {
        /// <summary>
        /// Shared by every Tint call and never cleared. The key is the source material's instance
        /// id, the colour, the glow and its strength.
        /// </summary>
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();

        /// <summary>Clone every shared material on every renderer under root so they can be recoloured.</summary>
        public static void Tint(Transform root, Color color, Color? glow = null, float glowStrength = 1.5f)
        {
            if (root == null) return;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are recoloured. Particle, line and other
                // renderers keep their materials.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // Unity hands back a copy of the material array, so the edited array only takes
                // effect when it is assigned back after the loop.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    string key = mats[i].GetInstanceID() + "|" + color + "|" + glow + "|" + glowStrength;
                    if (!Cache.TryGetValue(key, out Material m))
                    {
                        // Cloning keeps the vanilla shared material untouched for every other
                        // object that uses it.
                        m = new Material(mats[i]) { name = mats[i].name + "_magic" };
                        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
                        if (glow.HasValue && m.HasProperty("_EmissionColor"))
                        {
                            // Emission may go above 1. For example, glow (1, 0.5, 0) at the
                            // default strength 1.5 gives (1.5, 0.75, 0).
                            m.SetColor("_EmissionColor", glow.Value * glowStrength);
                            // Without the keyword the shader skips emission, and the flag lets the
                            // glow reach realtime lighting.
                            m.EnableKeyword("_EMISSION");
                            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        }
                        Cache[key] = m;
                    }
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        public static Light AddLight(Transform parent, Color color, float range, float intensity = 1.2f, Vector3? at = null)
        {
            var go = new GameObject("MagicGlow");
            // The last argument keeps local coordinates, so the localPosition set next is relative
            // to parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at ?? Vector3.zero;
            var li = go.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = color;
            li.range = range;
            li.intensity = intensity;
            li.shadows = LightShadows.None;
            return li;
        }

        /// <summary>Approximates the topmost meshed point of a model in the root's local space.</summary>
        public static Vector3 TopOf(Transform root)
        {
            Vector3 top = Vector3.zero;
            float best = float.MinValue;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // "Top" here means the largest z in root space, using each mesh's bounds centre in
                // x and y. It returns zero if no MeshFilter has a mesh, and skinned meshes are not
                // considered.
                Vector3 worldTop = mf.transform.TransformPoint(new Vector3(b.center.x, b.center.y, b.max.z));
                Vector3 local = root.InverseTransformPoint(worldTop);
                if (local.z > best) { best = local.z; top = local; }
            }
            return top;
        }
    }
}
