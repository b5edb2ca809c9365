// Stand-in for the Unity engine's physics (UnityEngine): bounds, box colliders, mesh bounds,
// rigidbodies and the scene queries that the plug-in makes. Queries are answered against the
// enabled, non-trigger box colliders of the scene in the masked layers. It is not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Intersects(Bounds o)
            => min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y
               && min.z <= o.max.z && max.z >= o.min.z;
    }

    /// <summary>
    /// Only Ignore exists in this stub; Unity's enum also has UseGlobal and Collide.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>An oriented box: its centre and size are in the object's own space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Vector3 Half
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
                return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - WorldCenter);

        internal Vector3 ToWorldDir(Vector3 d) => transform.rotation * d;

        public override Bounds bounds
        {
            get
            {
                Vector3 h = Half, ext = Vector3.zero;
                Quaternion r = transform.rotation;
                // Project each rotated half axis onto the world axes.
                foreach (Vector3 a in new[] { r * new Vector3(h.x, 0, 0), r * new Vector3(0, h.y, 0), r * new Vector3(0, 0, h.z) })
                    ext += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
                return new Bounds(WorldCenter, ext * 2f);
            }
        }

        /// <summary>Height of the box's top face at a horizontal point, when the point lies over it.</summary>
        internal bool TopAt(Vector3 p, out float top)
        {
            Bounds b = bounds;
            top = b.max.y;
            Vector3 l = ToLocal(new Vector3(p.x, b.center.y, p.z));
            Vector3 h = Half;
            return Mathf.Abs(l.x) <= h.x + 1e-3f && Mathf.Abs(l.z) <= h.z + 1e-3f;
        }
    }

    public class MeshRenderer : Behaviour
    {
        public Bounds localBounds;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collision
    {
        public Rigidbody rigidbody;
        public Collision(Rigidbody other) { rigidbody = other; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The enabled, non-trigger box colliders in the masked layers.</summary>
        internal static IEnumerable<BoxCollider> Boxes(int mask)
        {
            // Only box colliders are seen by these queries, whereas Unity's queries test every
            // collider type.
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if ((mask & (1 << g.layer)) == 0) continue;
                foreach (BoxCollider b in g.GetComponents<BoxCollider>())
                    if (b.enabled && !b.isTrigger) yield return b;
            }
        }

        /// <summary>A sphere moved along a ray against every box, each grown by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float distance, int mask)
        {
            hit = default(RaycastHit);
            Vector3 dir = direction.normalized;
            float best = distance;
            foreach (BoxCollider b in Boxes(mask))
            {
                Vector3 h = b.Half + Vector3.one * radius;
                Vector3 o = b.ToLocal(origin), d = Quaternion.Inverse(b.transform.rotation) * dir;
                // A ray or sphere that starts inside a grown box hits it here at distance 0,
                // whereas Unity's Raycast and SphereCast skip colliders they start inside. The box
                // is grown by the radius with square corners, whereas a real swept sphere has
                // rounded ones.
                if (!Slab(o, d, h, out float t, out Vector3 n) || t > best) continue;
                best = t;
                hit.point = origin + dir * t;
                hit.normal = b.ToWorldDir(n);
                hit.collider = b;
            }
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask)
            => SphereCast(origin, 0f, direction, out hit, distance, mask);

        public static bool Linecast(Vector3 start, Vector3 end, int mask)
            => Raycast(start, end - start, out _, (end - start).magnitude, mask);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int mask, QueryTriggerInteraction triggers)
        {
            int n = 0;
            foreach (BoxCollider b in Boxes(mask))
            {
                if (n >= results.Length) break;
                Vector3 l = b.ToLocal(position), h = b.Half;
                Vector3 c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
                if ((l - c).sqrMagnitude <= radius * radius) results[n++] = b;
            }
            return n;
        }

        /// <summary>Ray against a box centred on the origin; a ray starting inside hits at 0.</summary>
        private static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 normal)
        {
            float tMin = 0f, tMax = float.MaxValue;
            normal = Vector3.zero;
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z }, ha = { h.x, h.y, h.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(da[i]) < 1e-8f)
                {
                    t = 0f;
                    if (Math.Abs(oa[i]) > ha[i]) return false;
                    continue;
                }
                float t1 = (-ha[i] - oa[i]) / da[i], t2 = (ha[i] - oa[i]) / da[i];
                float sign = -1f;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; sign = 1f; }
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = new Vector3(i == 0 ? sign : 0, i == 1 ? sign : 0, i == 2 ? sign : 0);
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) { t = 0f; return false; }
            }
            t = tMin;
            return true;
        }
    }
}
