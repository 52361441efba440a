using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>
    /// Wand size: every tracked wand model is scaled through the children of its prefab's
    /// "attach" transform. Each child's position is scaled by the factor; every child but
    /// "MagicTip" is scaled as well - a light without a mesh gets a longer range instead.
    /// Wands share one setting; the Ambersap Staff has its own across/along settings.
    /// </summary>
    internal static class WandSize
    {
        /// <summary>
        /// These three entries stay null until the first Apply.
        /// </summary>
        internal static ConfigEntry<float> SizeScale;
        internal static ConfigEntry<float> AmbersapThickness;
        internal static ConfigEntry<float> AmbersapLength;

        public static void Track(GameObject prefab)
        {
            // Null and duplicate prefabs are ignored.
            if (prefab != null && !Seen.Contains(prefab)) Seen.Add(prefab);
        }

        /// <summary>Binds the settings once, then sizes every tracked prefab; a changed setting
        /// resizes them again.</summary>
        public static void Apply()
        {
            // Settings are bound and handlers subscribed only on the first call. Later calls only
            // rescale.
            if (SizeScale == null)
            {
                ConfigFile cfg = MagicPlugin.Instance.Config;
                SizeScale = cfg.Bind("Wands", "SizeScale", 1.5f,
                    new ConfigDescription(
                        "Scale applied to every wand's held and ground model (1 = the original size). " +
                        "The grip stays in the hand; the tip glow, tip effect and spell origin move with the tip. " +
                        "Staffs are not changed. Applies to wands drawn or dropped after a change.",
                        new AcceptableValueRange<float>(0.5f, 3.0f)));
                AmbersapThickness = cfg.Bind("Staffs", "AmbersapThickness", 0.7f,
                    new ConfigDescription(
                        "Ambersap Staff: scale across the staff (shaft thickness, the forked head, the orb and " +
                        "the lantern). 1 = the model as made, which is much bulkier than the other staffs; 0.7 " +
                        "(with AmbersapLength 0.85) brings it in line with them. Applies to staffs drawn or " +
                        "dropped after a change.",
                        new AcceptableValueRange<float>(0.3f, 1.5f)));
                AmbersapLength = cfg.Bind("Staffs", "AmbersapLength", 0.85f,
                    new ConfigDescription(
                        "Ambersap Staff: scale along the staff (1 = 1.80 m as made, 0.85 = 1.53 m; shrinking the " +
                        "length a little too keeps the amber orb round instead of egg-shaped). The grip stays in " +
                        "the hands; the orb's glow and the spell origin follow the orb.",
                        new AcceptableValueRange<float>(0.5f, 1.5f)));
                SizeScale.SettingChanged += (_, __) => Rescale();
                AmbersapThickness.SettingChanged += (_, __) => Rescale();
                AmbersapLength.SettingChanged += (_, __) => Rescale();
            }
            Rescale();
        }

        /// <summary>The wanted total factor for a prefab - the Ambersap Staff has its own sliders,
        /// wands the shared one.</summary>
        private static Vector3 TargetFor(GameObject prefab, ItemDrop drop)
        {
            // The wand check comes first, so any wand uses the shared setting.
            if (Spells.SpellBook.IsWand(drop.m_itemData))
            {
                float s = Mathf.Clamp(SizeScale.Value, 0.5f, 3f);
                return Vector3.one * s;
            }
            if (prefab.name == "MagicAmbersapStaff")
            {
                float across = Mathf.Clamp(AmbersapThickness.Value, 0.3f, 1.5f);
                float along = Mathf.Clamp(AmbersapLength.Value, 0.5f, 1.5f);
                // x and y scale across the staff and z scales along it. Example: the defaults give
                // (0.7, 0.7, 0.85).
                return new Vector3(across, across, along);
            }
            return Vector3.one;
        }

        private static void Rescale()
        {
            foreach (GameObject prefab in Seen)
            {
                if (prefab == null) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                Vector3 target = TargetFor(prefab, drop);
                Vector3 applied;
                // A prefab that has not been scaled yet counts as already at 1.
                if (!Applied.TryGetValue(prefab, out applied)) applied = Vector3.one;
                // Only the ratio between the wanted and the already applied factor is handed on,
                // so running it again with the same settings changes nothing.
                Vector3 factor = new Vector3(target.x / applied.x, target.y / applied.y, target.z / applied.z);
                // Example: applied 1.5 and wanted 2 gives a factor of 1.333. Differences of about
                // 1e-4 per axis or less are skipped.
                if ((factor - Vector3.one).sqrMagnitude < 1e-8f) continue;
                Transform attach = prefab.transform.Find("attach");
                // Without an attach child, Applied is left unchanged and the warning repeats on
                // every rescale.
                if (attach == null) { Log.Warn("weapon size: " + prefab.name + " has no attach child"); continue; }
                ScaleChildren(attach, factor);
                // Recorded only after scaling, so the next ratio is taken from what the children
                // really carry.
                Applied[prefab] = target;
                Log.Verbose("weapon size: " + prefab.name + " at x" + target.x.ToString("0.##") + " across, x" + target.z.ToString("0.##") + " along");
            }
        }

        /// <summary>Scales every child's position by s. Except for "MagicTip", a light without a mesh
        /// gets its range multiplied by the square root of the factor's geometric mean, a child with a
        /// ShaderGuard is scaled uniformly by that value, and every other child is scaled per axis.</summary>
        private static void ScaleChildren(Transform attach, Vector3 s)
        {
            // The square root of the geometric mean. Example: (0.7, 0.7, 0.85) has a product of
            // 0.4165, a cube root of about 0.747 and a square root of about 0.864. A uniform 1.5
            // gives about 1.22.
            float wide = Mathf.Sqrt(Mathf.Pow(s.x * s.y * s.z, 1f / 3f));
            // Only direct children of attach are changed, and deeper ones follow their parent.
            foreach (Transform child in attach)
            {
                // Positions scale away from the attach origin, so the grip there stays put while
                // the ends move out.
                child.localPosition = Vector3.Scale(child.localPosition, s);
                // MagicTip moves with the tip but keeps its own scale.
                if (child.name == "MagicTip") continue;
                Light l = child.GetComponent<Light>();
                // A light that carries a mesh is scaled like any other geometry.
                if (l != null && child.GetComponent<MeshFilter>() == null)
                {
                    l.range *= wide;
                    continue;
                }
                bool guarded = child.GetComponent<ShaderGuard>() != null;
                // Children with a ShaderGuard are scaled uniformly and never stretched per axis.
                child.localScale = guarded ? child.localScale * wide : Vector3.Scale(child.localScale, s);
            }
        }

        private static readonly List<GameObject> Seen = new List<GameObject>();
        private static readonly Dictionary<GameObject, Vector3> Applied = new Dictionary<GameObject, Vector3>();
    }
}
