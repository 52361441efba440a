// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies and physics queries against the live colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct LayerMask
    {
        private int m_Mask;
        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, where they come from the project's
        /// layer settings.
        /// </summary>
        internal static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost",
                "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
                "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "mist", "" };
            Array.Copy(n, Names, 32);
        }
        public int value { get => m_Mask; set => m_Mask = value; }
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string s in layerNames) { int l = NameToLayer(s); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public abstract class Collider : Component
    {
        [NonSerialized] internal bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;
        public Rigidbody attachedRigidbody => _go?.GetComponentInParent<Rigidbody>(true);
        public abstract Bounds bounds { get; }
        internal bool Usable => _enabled && !_dead && _go != null && _go.activeInHierarchy;

        /// <summary>Ray (unit dir) against the shape grown by pad; origin inside gives no hit.</summary>
        internal abstract bool Cast(Vector3 o, Vector3 d, float max, float pad, out float t, out Vector3 n);
        internal abstract Vector3 Closest(Vector3 p);

        internal static bool BoxHit(Vector3 c, Quaternion rot, Vector3 half, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c), ld = inv * d;
            t = 0f; n = Vector3.up;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f) { if (lo[i] < -half[i] || lo[i] > half[i]) return false; continue; }
                float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i]; float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
            }
            if (tmin > tmax || tmin <= 0f || tmin > max || axis < 0) return false;
            t = tmin;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            n = rot * ln;
            return true;
        }
        internal static Vector3 BoxClosest(Vector3 c, Quaternion rot, Vector3 half, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - c);
            for (int i = 0; i < 3; i++) l[i] = Mathf.Clamp(l[i], -half[i], half[i]);
            return c + rot * l;
        }
        internal static Vector3 SegClosest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float s = ab.sqrMagnitude;
            return s < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / s);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal Vector3 Half { get { Vector3 s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f; } }
        public override Bounds bounds => WorldBox(transform, center, Half);
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 half)
        {
            Quaternion r = t.rotation; Vector3 c = t.TransformPoint(center);
            Vector3 e = new Vector3(
                Mathf.Abs((r * Vector3.right).x) * half.x + Mathf.Abs((r * Vector3.up).x) * half.y + Mathf.Abs((r * Vector3.forward).x) * half.z,
                Mathf.Abs((r * Vector3.right).y) * half.x + Mathf.Abs((r * Vector3.up).y) * half.y + Mathf.Abs((r * Vector3.forward).y) * half.z,
                Mathf.Abs((r * Vector3.right).z) * half.x + Mathf.Abs((r * Vector3.up).z) * half.y + Mathf.Abs((r * Vector3.forward).z) * half.z);
            return new Bounds(c, e * 2f);
        }
        internal override bool Cast(Vector3 o, Vector3 d, float max, float pad, out float t, out Vector3 n) =>
            BoxHit(transform.TransformPoint(center), transform.rotation, Half + Vector3.one * pad, o, d, max, out t, out n);
        internal override Vector3 Closest(Vector3 p) => BoxClosest(transform.TransformPoint(center), transform.rotation, Half, p);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        private void Ends(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale; Vector3 axis = Vector3.zero; axis[direction] = 1f;
            r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float half = Mathf.Max(0f, height * Mathf.Abs(s[direction]) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis;
            a = c - w * half; b = c + w * half;
        }
        public override Bounds bounds { get { Ends(out Vector3 a, out Vector3 b, out float r); var bb = new Bounds(a, Vector3.one * r * 2f); bb.Encapsulate(new Bounds(b, Vector3.one * r * 2f)); return bb; } }
        internal override bool Cast(Vector3 o, Vector3 d, float max, float pad, out float t, out Vector3 n)
        {
            Ends(out Vector3 a, out Vector3 b, out float r); r += pad;
            t = 0f; n = Vector3.up;
            if ((o - SegClosest(a, b, o)).sqrMagnitude <= r * r) return false;
            float len = (b - a).magnitude, step = Mathf.Max(0.01f, r * 0.25f);
            for (float s = 0f; s <= max; s += step)
            {
                Vector3 p = o + d * s;
                if ((p - SegClosest(a, b, p)).sqrMagnitude > r * r) continue;
                float lo = Mathf.Max(0f, s - step), hi = s;
                for (int i = 0; i < 20; i++) { float m = (lo + hi) * 0.5f; Vector3 q = o + d * m; if ((q - SegClosest(a, b, q)).sqrMagnitude <= r * r) hi = m; else lo = m; }
                t = hi; Vector3 hp = o + d * t; n = (hp - SegClosest(a, b, hp)).normalized;
                return true;
            }
            return false;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Ends(out Vector3 a, out Vector3 b, out float r);
            Vector3 c = SegClosest(a, b, p), v = p - c;
            return v.magnitude <= r ? p : c + v.normalized * r;
        }
    }

    /// <summary>Collides as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Only the mesh's bounding box is tested here, while Unity's MeshCollider tests the mesh's
        /// own triangles, or its convex hull when convex is set.
        /// </summary>
        private Bounds Local => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        private Vector3 Half { get { Vector3 s = transform.lossyScale, e = Local.extents; return new Vector3(Mathf.Abs(e.x * s.x), Mathf.Abs(e.y * s.y), Mathf.Abs(e.z * s.z)); } }
        public override Bounds bounds => BoxCollider.WorldBox(transform, Local.center, Half);
        internal override bool Cast(Vector3 o, Vector3 d, float max, float pad, out float t, out Vector3 n) =>
            BoxHit(transform.TransformPoint(Local.center), transform.rotation, Half + Vector3.one * pad, o, d, max, out t, out n);
        internal override Vector3 Closest(Vector3 p) => BoxClosest(transform.TransformPoint(Local.center), transform.rotation, Half, p);
    }

    /// <summary>The ground: a height field given by HeightAt(x, z) (stand-in API).</summary>
    public class TerrainCollider : Collider
    {
        public Func<float, float, float> HeightAt;
        internal float H(float x, float z) => HeightAt != null ? HeightAt(x, z) : transform.position.y;
        /// <summary>
        /// A fixed, very large box here, whereas Unity derives a TerrainCollider's bounds from its
        /// terrain data.
        /// </summary>
        public override Bounds bounds => new Bounds(new Vector3(0f, transform.position.y, 0f), new Vector3(100000f, 2000f, 100000f));
        internal Vector3 Normal(float x, float z)
        {
            const float e = 0.25f;
            return new Vector3(H(x - e, z) - H(x + e, z), 2f * e, H(x, z - e) - H(x, z + e)).normalized;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float max, float pad, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.up;
            // Terrain casts stop at 5000 units in this stub, a cap Unity's terrain raycasts do not
            // have.
            max = Mathf.Min(max, 5000f);
            if (o.y - H(o.x, o.z) <= pad) return false;
            float step = Mathf.Clamp(max / 400f, 0.1f, 2f);
            for (float s = step; ; s += step)
            {
                float sc = Mathf.Min(s, max);
                Vector3 p = o + d * sc;
                if (p.y - H(p.x, p.z) <= pad)
                {
                    float lo = sc - step, hi = sc;
                    for (int i = 0; i < 24; i++) { float m = (lo + hi) * 0.5f; Vector3 q = o + d * m; if (q.y - H(q.x, q.z) <= pad) hi = m; else lo = m; }
                    t = hi; Vector3 hp = o + d * t; n = Normal(hp.x, hp.z);
                    return true;
                }
                if (sc >= max) return false;
            }
        }
        internal override Vector3 Closest(Vector3 p) { float h = H(p.x, p.z); return p.y < h ? p : new Vector3(p.x, h, p.z); }
    }

    /// <summary>
    /// Empty in this stub, while Unity's Joint carries the connected body, anchors and break force
    /// and links two bodies in the simulation.
    /// </summary>
    public class Joint : Component
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public bool isKinematic, useGravity = true, detectCollisions = true, freezeRotation;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        internal void Step(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            if (linearDamping > 0f) linearVelocity *= 1f / (1f + dt * linearDamping);
            if (angularDamping > 0f) angularVelocity *= 1f / (1f + dt * angularDamping);
            Vector3 v = linearVelocity;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            Vector3 pos = position + v * dt;
            if (detectCollisions && !freezeRotation && (constraints & RigidbodyConstraints.FreezeRotation) == 0 && angularVelocity.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
            if (detectCollisions)
            {
                // Only terrain heights push a body back here. Every other collider is passed
                // through, unlike Unity, where a body collides with each non-trigger collider on a
                // layer it can touch.
                foreach (Collider c in Physics.Live())
                {
                    if (c is not TerrainCollider tc) continue;
                    float g = tc.H(pos.x, pos.z);
                    // Each frame spent below the ground also scales the velocity by 0.9, a fixed
                    // loss in place of friction. Unity takes friction and bounce from physic
                    // materials instead.
                    if (pos.y < g) { pos.y = g; if (linearVelocity.y < 0f) linearVelocity.y = 0f; linearVelocity *= 0.9f; }
                }
            }
            position = pos;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        public const int DefaultRaycastLayers = -5;

        internal static IEnumerable<Collider> Live() => StandIn.Colliders.Where(c => c.Usable).ToArray();
        private static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Live())
                if ((mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        internal static void Simulate(float dt) { foreach (Rigidbody rb in StandIn.Bodies.ToArray()) if (!rb._dead) rb.Step(dt); }

        private static List<RaycastHit> Cast(Vector3 o, float pad, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f || float.IsNaN(len)) return hits;
            Vector3 d = dir / len;
            // Distances are capped at 1e6 here, while Unity accepts an infinite maxDistance.
            if (float.IsInfinity(max) || max > 1e6f) max = 1e6f;
            foreach (Collider c in Query(mask, q))
                if (c.Cast(o, d, max, pad, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = o + d * t - n * pad });
            // Hits are sorted nearest first, so RaycastAll returns them in distance order here.
            // Unity's RaycastAll gives them in no guaranteed order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        private static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            if (d.sqrMagnitude < 1e-12f) { hitInfo = default; return false; }
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }
    }
}
