// Stand-in for UnityEngine's physics queries with box colliders only: oriented boxes under their
// transform (lossy scale), ray casts with layer masks and trigger filtering (triggers are hit
// unless a query ignores them), closest points.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Carries only point, normal, distance and collider, while Unity's RaycastHit also exposes
    /// transform, rigidbody, triangle index and texture coordinates.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = .6f;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        internal override void Added() => All.Add(this);
        internal override void Removed() => All.Remove(this);
        internal bool Usable => this && enabled && gameObject.activeInHierarchy;
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);
        // Casts against this collider alone; a ray starting inside it finds nothing, as in Unity.
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            return Usable && Cast(ray.origin, ray.direction, maxDistance, out hit);
        }
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // World frame of the box: centre, rotation and (positive) half extents.
        void Frame(out Vector3 c, out Quaternion q, out Vector3 e)
        {
            var t = transform;
            c = t.TransformPoint(center); q = t.rotation;
            var s = Vector3.Scale(t.lossyScale, size) * .5f;
            e = new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z));
        }
        /// <summary>
        /// Computed whether or not the collider is enabled and its object active, whereas Unity
        /// gives an empty bounding box for a disabled collider or an inactive GameObject.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Frame(out var c, out var q, out var e);
                Vector3 x = q * Vector3.right, y = q * Vector3.up, z = q * Vector3.forward;
                var ext = new Vector3(MathF.Abs(x.x) * e.x + MathF.Abs(y.x) * e.y + MathF.Abs(z.x) * e.z,
                    MathF.Abs(x.y) * e.x + MathF.Abs(y.y) * e.y + MathF.Abs(z.y) * e.z,
                    MathF.Abs(x.z) * e.x + MathF.Abs(y.z) * e.y + MathF.Abs(z.z) * e.z);
                return new Bounds(c, ext * 2);
            }
        }
        // A point inside the box is returned unchanged.
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Frame(out var c, out var q, out var e);
            var l = Quaternion.Inverse(q) * (position - c);
            return c + q * Vector3.Min(e, Vector3.Max(-e, l));
        }
        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Frame(out var c, out var q, out var e);
            var inv = Quaternion.Inverse(q);
            Vector3 o = inv * (origin - c), d = inv * direction.normalized;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var axis = -1; var sign = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f) { if (MathF.Abs(o[i]) > e[i]) return false; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; sign = d[i] > 0 ? -1 : 1; }
                far = MathF.Min(far, t2);
                if (near > far) return false;
            }
            if (axis < 0 || near < 0 || near > maxDistance) return false;
            var n = Vector3.zero; n[axis] = sign;
            hit = new RaycastHit { point = origin + direction.normalized * near, normal = q * n, distance = near, collider = this };
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);

        // Hits come in no particular order; at most results.Length are stored.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (direction.sqrMagnitude < 1e-12f) return 0;
            // UseGlobal counts as Collide here, whereas Unity makes it follow
            // Physics.queriesHitTriggers; that setting is true by default, so the two differ only
            // once it is turned off.
            var triggers = queryTriggerInteraction != QueryTriggerInteraction.Ignore;
            var count = 0;
            foreach (var c in Collider.All)
            {
                if (count >= results.Length) break;
                if (!c.Usable || (layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && !triggers) continue;
                if (c.Cast(origin, direction, maxDistance, out var hit)) results[count++] = hit;
            }
            return count;
        }
    }
}
