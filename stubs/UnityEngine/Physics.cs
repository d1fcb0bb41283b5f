// Stand-in of the Unity engine's physics queries: colliders (Box, Sphere, Capsule, Mesh), Rigidbody and
// Physics.RaycastAll, Raycast and OverlapBox, computed against the colliders of active objects with layer
// masks and triggers honoured. No simulation runs: bodies stay where they are put.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    /// <summary>
    /// Unlike Unity, nothing here ever integrates velocity or angularVelocity, so setting them
    /// never moves the body; the values are only stored.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    /// <summary>A box in world space: centre, unit axes and half extents along them.</summary>
    internal struct Box
    {
        internal Vector3 center, half;
        internal Vector3[] axes;
        internal Box(Transform t, Vector3 localCenter, Vector3 size)
        {
            center = t.TransformPoint(localCenter);
            Quaternion r = t.rotation; Vector3 s = t.lossyScale;
            axes = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            half = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) / 2;
        }
        internal bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity; distance = 0; normal = Vector3.zero;
            Vector3 d = origin - center;
            for (int i = 0; i < 3; i++)
            {
                float e = Vector3.Dot(axes[i], d), f = Vector3.Dot(axes[i], dir);
                if (Mathf.Abs(f) < 1e-9f) { if (Mathf.Abs(e) > half[i]) return false; continue; }
                float t1 = (-e - half[i]) / f, t2 = (-e + half[i]) / f;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; normal = axes[i] * (f > 0 ? -1 : 1); }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            // A ray that starts inside the box does not hit it, as in the engine.
            distance = near;
            return near >= 0;
        }
        /// <summary>Separating-axis test of two boxes.</summary>
        internal bool Overlaps(Box o)
        {
            var tests = axes.Concat(o.axes).ToList();
            foreach (Vector3 a in axes) foreach (Vector3 b in o.axes) tests.Add(Vector3.Cross(a, b));
            Vector3 gap = o.center - center;
            foreach (Vector3 axis in tests)
            {
                if (axis.sqrMagnitude < 1e-10f) continue;
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += half[i] * Mathf.Abs(Vector3.Dot(axes[i], axis)); rb += o.half[i] * Mathf.Abs(Vector3.Dot(o.axes[i], axis)); }
                if (Mathf.Abs(Vector3.Dot(gap, axis)) > ra + rb) return false;
            }
            return true;
        }
        internal Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - center, q = center;
            for (int i = 0; i < 3; i++) q += axes[i] * Mathf.Clamp(Vector3.Dot(d, axes[i]), -half[i], half[i]);
            return q;
        }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>The collider's box in its own space; OverlapBox and bounds use it.</summary>
        internal abstract Bounds Local { get; }
        internal Box World => new Box(transform, Local.center, Local.size);
        public Bounds bounds
        {
            get
            {
                Box b = World; Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++) e += new Vector3(Mathf.Abs(b.axes[i].x), Mathf.Abs(b.axes[i].y), Mathf.Abs(b.axes[i].z)) * b.half[i];
                return new Bounds(b.center, e * 2);
            }
        }
        internal virtual bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) => World.Ray(origin, dir, out distance, out normal);
        internal virtual bool Overlaps(Box query) => query.Overlaps(World);
        internal float Radius(float r, int skip = -1)
        {
            Vector3 s = transform.lossyScale; float m = 0;
            for (int i = 0; i < 3; i++) if (i != skip) m = Math.Max(m, Mathf.Abs(s[i]));
            return r * m;
        }
        internal static bool Sphere(Vector3 origin, Vector3 dir, Vector3 c, float r, out float distance, out Vector3 normal)
        {
            Vector3 m = origin - c; float b = Vector3.Dot(m, dir), k = m.sqrMagnitude - r * r, disc = b * b - k;
            distance = -b - (float)Math.Sqrt(Math.Max(0, disc)); normal = (origin + dir * distance - c).normalized;
            return k > 0 && disc >= 0 && distance >= 0;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2);
        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) =>
            Sphere(origin, dir, transform.TransformPoint(center), Radius(radius), out distance, out normal);
        internal override bool Overlaps(Box query)
        {
            Vector3 c = transform.TransformPoint(center); float r = Radius(radius);
            return (query.Closest(c) - c).sqrMagnitude <= r * r;
        }
    }

    /// <summary>Rays meet the true capsule; OverlapBox uses its enclosing box.</summary>
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        internal override Bounds Local
        {
            get { Vector3 s = Vector3.one * radius * 2; s[direction] = Math.Max(height, s[direction]); return new Bounds(center, s); }
        }
        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 axis = Vector3.zero; axis[direction] = Math.Max(0, height / 2 - radius);
            Vector3 a = transform.TransformPoint(center - axis), b = transform.TransformPoint(center + axis);
            float r = Radius(radius, direction);
            Vector3 d = b - a; float dd = d.sqrMagnitude;
            Vector3 Nearest(Vector3 p) => dd < 1e-12f ? a : a + d * Mathf.Clamp(Vector3.Dot(p - a, d) / dd, 0, 1);
            distance = float.PositiveInfinity; normal = Vector3.zero;
            if ((origin - Nearest(origin)).sqrMagnitude <= r * r) return false;
            foreach (Vector3 end in new[] { a, b })
                if (Sphere(origin, dir, end, r, out float t, out Vector3 n) && t < distance) { distance = t; normal = n; }
            if (dd > 1e-12f)
            {
                // The ray against the cylinder between the two end spheres.
                Vector3 m = origin - a; float md = Vector3.Dot(m, d), nd = Vector3.Dot(dir, d);
                float qa = dd - nd * nd, qb = dd * Vector3.Dot(m, dir) - nd * md, qc = dd * (m.sqrMagnitude - r * r) - md * md;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-9f && disc >= 0)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / qa, s = md + t * nd;
                    if (t >= 0 && s >= 0 && s <= dd && t < distance) { distance = t; Vector3 p = origin + dir * t; normal = (p - Nearest(p)).normalized; }
                }
            }
            return distance < float.PositiveInfinity;
        }
    }

    /// <summary>Rays meet the mesh's triangles from either side; OverlapBox uses the mesh's bounds.</summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds Local => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Unity's mesh raycasts skip back faces unless Physics.queriesHitBackfaces is set; this
        /// stub accepts any triangle the ray crosses and turns the normal to face the ray.
        /// </summary>
        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = Vector3.zero;
            if (!sharedMesh) return false;
            Vector3[] v = sharedMesh.vertices.Select(transform.TransformPoint).ToArray();
            int[] tri = sharedMesh.triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p0 = v[tri[i]], e1 = v[tri[i + 1]] - p0, e2 = v[tri[i + 2]] - p0, h = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, h);
                if (Mathf.Abs(det) < 1e-12f) continue;
                Vector3 s = origin - p0, q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, h) / det, w = Vector3.Dot(dir, q) / det, t = Vector3.Dot(e2, q) / det;
                if (u < 0 || w < 0 || u + w > 1 || t < 0 || t >= distance) continue;
                distance = t; normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, dir) > 0) normal = -normal;
            }
            return distance < float.PositiveInfinity;
        }
    }

    public static class Physics
    {
        public static bool queriesHitTriggers = true;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (GameObject o in EngineLoop.objects.ToList())
                if (o && o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
                    foreach (Collider c in o.components.OfType<Collider>())
                    {
                        Vector3 s = c.transform.lossyScale;
                        // A collider scaled to nothing has no volume to meet.
                        if (c.enabled && (withTriggers || !c.isTrigger) && Mathf.Abs(s.x * s.y * s.z) > 1e-12f) yield return c;
                    }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Ray(origin, dir, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + dir * t, normal = n });
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            RaycastHit[] hits = RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Box
            {
                center = center, half = halfExtents,
                axes = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward }
            };
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(query)).ToArray();
        }

        /// <summary>Queries read the transforms as they are, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }
    }
}
