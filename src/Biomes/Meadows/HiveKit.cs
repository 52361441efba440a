using System;
using System.Linq;
using TelneNia.Fx;
using UnityEngine;

namespace TelneNia.Biomes.Meadows
{
    // The Hivecall bomb's look: the vanilla beehive itself. Copied from the prefab, every
    // component that reacts, ticks or collides is destroyed, and the model is recentred on its
    // mesh box; the particle systems are the vanilla ones.
    // HalfHeight is the hive's own mesh-box half-height, measured on the copy as built, so the
    // flying bomb, which keeps no collider, sits on the ground when it lands.
        internal static class HiveKit
    {
        private static GameObject _template;
        private static bool _tried;

        public static float HalfHeight { get; private set; } = 0.35f;

        public static void Prewarm()
        {
            // Only one attempt is made; after a failure the template stays null and Spawn returns
            // null.
            if (_tried) return;
            _tried = true;
            try { _template = Make(); }
            catch (Exception e) { Log.Warn("Hivecall: copying the vanilla hive failed: " + e.Message); _template = null; }
            Log.Verbose(_template != null
                ? string.Format("Hivecall: vanilla hive look ready ({0:0.00} m tall)", HalfHeight * 2f)
                : "Hivecall: no vanilla hive look, the flung hive is bees and light only");
        }

        private static GameObject Make()
        {
            GameObject prefab = SpellFx.Vanilla("Beehive") ?? SpellFx.Vanilla("piece_beehive");
            if (prefab == null) return null;
            GameObject holder = new GameObject("MagicHiveTemplate");
            // Copies made under an inactive parent do not wake, so copied scripts never run before
            // they are stripped.
            holder.SetActive(false);
            // Kept across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject vis = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            vis.name = "HiveVisual";
            vis.transform.localPosition = Vector3.zero;
            vis.transform.localRotation = Quaternion.identity;
            // Unity refuses to destroy a component another one requires. The second pass removes
            // those freed by the first.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MonoBehaviour m in vis.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(m);
                foreach (Joint j in vis.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
                foreach (Collider c in vis.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (Rigidbody rb in vis.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                foreach (AudioSource a in vis.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
                foreach (Animator an in vis.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(an);
            }
            foreach (ParticleSystem ps in vis.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                // Looping and play-on-awake keep the particles of each spawned copy running.
                m.loop = true;
                m.playOnAwake = true;
            }
            // the model's box of its visible meshes, in the copy's own frame: union of the
            // corners of every visible mesh's box.
            bool any = false;
            Bounds box = default(Bounds);
            // Combined with each mesh's matrix, this puts every corner in the copy's own frame,
            // whatever the holder's placement.
            Matrix4x4 unworld = vis.transform.worldToLocalMatrix;
            foreach (MeshFilter mf in vis.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Renderer r = mf.GetComponent<Renderer>();
                // Meshes without an enabled renderer do not count toward the box.
                if (r == null || !r.enabled) continue;
                Bounds b = mf.sharedMesh.bounds;
                Matrix4x4 m = unworld * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick -/+ on x, y and z: i = 0 is the min corner, i =
                    // 7 the max corner.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 wp = m.MultiplyPoint3x4(corner);
                    if (!any) { box = new Bounds(wp, Vector3.zero); any = true; }
                    else box.Encapsulate(wp);
                }
            }
            // With no visible mesh the template is dropped, and the hive is bees and light only.
            if (!any) { UnityEngine.Object.Destroy(holder); return null; }
            Vector3 s = vis.transform.localScale;
            // The box is in unscaled local units, so it is multiplied by the copy's scale. Centre
            // (0, 0.4, 0) at scale 1 gives an offset of (0, -0.4, 0).
            vis.transform.localPosition = -Vector3.Scale(box.center, s);
            // Floored at 0.1 m.
            HalfHeight = Mathf.Max(0.1f, box.extents.y * s.y);
            return vis;
        }

        // A fresh copy under the parent, scaled with the projectile, the vanilla particles playing.
        public static GameObject Spawn(Transform parent, float scale)
        {
            if (_template == null || parent == null) return null;
            // A template is used only if no MonoBehaviour is left on it.
            if (_template.GetComponentsInChildren<MonoBehaviour>(true).Length > 0) return null;
            GameObject g = UnityEngine.Object.Instantiate(_template, parent, false);
            // The offset scales with the size so the model stays centred. Offset -0.4 at scale 2
            // becomes -0.8.
            g.transform.localPosition = _template.transform.localPosition * scale;
            g.transform.localScale = _template.transform.localScale * scale;
            foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
            return g;
        }
    }
}
