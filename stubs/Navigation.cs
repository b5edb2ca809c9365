// Stand-in for the Unity engine's navigation (UnityEngine.AI). The navmesh is the ground of the
// scene: the flat terrain and the tops of the box sources handed to Build, less the sources marked
// Not Walkable (area 1), tops narrower than an agent and any surface a box stands on. A straight path is complete unless the
// surface breaks by more than a step on the way; added links are kept and used. It is not the
// engine's navmesh.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { PhysicsColliders }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshBuildMarkup
    {
    }

    public struct NavMeshBuildSource
    {
        public int area;
        public Component component;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID;
        public int areaMask;
    }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition, endPosition;
        public float width, costModifier;
        public bool bidirectional;
        public int area, agentTypeID;
    }

    public struct NavMeshLinkInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.links.ContainsKey(id);
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMeshBuilder
    {
        /// <summary>Every enabled, non-trigger box collider in the layers that touches the bounds.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void CollectSources(Bounds bounds, int mask, NavMeshCollectGeometry geometry, int area, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (BoxCollider b in Physics.Boxes(mask))
                if (b.bounds.Intersects(bounds))
                    results.Add(new NavMeshBuildSource { area = area, component = b });
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Highest rise or drop between two samples that still walks.</summary>
        private const float Step = 0.6f;
        private const float Clearance = 1.6f;
        private const float AgentWidth = 0.8f;

        internal static float GroundHeight;
        private static readonly List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
        internal static readonly Dictionary<int, NavMeshLinkData> links = new Dictionary<int, NavMeshLinkData>();
        private static int nextLink = 1;

        /// <summary>Makes the navmesh from the sources that the build collected.</summary>
        public static void Build(float groundHeight, List<NavMeshBuildSource> collected)
        {
            GroundHeight = groundHeight;
            sources.Clear();
            sources.AddRange(collected);
        }

        public static void Clear()
        {
            sources.Clear();
            links.Clear();
        }

        /// <summary>Walkable surface heights over a point: terrain and source tops, each free of boxes above it.</summary>
        private static List<float> Surfaces(Vector3 p)
        {
            List<float> all = new List<float>();
            List<KeyValuePair<float, bool>> tops = new List<KeyValuePair<float, bool>>();
            tops.Add(new KeyValuePair<float, bool>(GroundHeight, true));
            List<BoxCollider> over = new List<BoxCollider>();
            foreach (NavMeshBuildSource s in sources)
            {
                BoxCollider b = s.component as BoxCollider;
                if (b == null || !b.TopAt(p, out float top)) continue;
                over.Add(b);
                // A top narrower than an agent is no walking surface either.
                tops.Add(new KeyValuePair<float, bool>(top, s.area != 1 && Mathf.Min(b.Half.x, b.Half.z) * 2f >= AgentWidth));
            }
            foreach (KeyValuePair<float, bool> t in tops)
            {
                if (!t.Value) continue;
                bool covered = false;
                foreach (BoxCollider b in over)
                {
                    Bounds bb = b.bounds;
                    if (bb.min.y < t.Key + Clearance && bb.max.y > t.Key + 0.01f) covered = true;
                }
                if (!covered) all.Add(t.Key);
            }
            return all;
        }

        private static bool Nearest(Vector3 p, float range, out float y)
        {
            y = 0f;
            float best = float.MaxValue;
            foreach (float s in Surfaces(p))
                if (Mathf.Abs(s - p.y) <= range && Mathf.Abs(s - p.y) < best)
                {
                    best = Mathf.Abs(s - p.y);
                    y = s;
                }
            return best < float.MaxValue;
        }

        public static bool SamplePosition(Vector3 from, out NavMeshHit hit, float range, NavMeshQueryFilter filter)
        {
            hit = default(NavMeshHit);
            if (!Nearest(from, range, out float y)) return false;
            hit.position = new Vector3(from.x, y, from.z);
            return true;
        }

        /// <summary>Walks the surface from a toward b; true with the last good point where it breaks.</summary>
        public static bool Raycast(Vector3 from, Vector3 to, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = default(NavMeshHit);
            Vector3 d = to - from;
            d.y = 0;
            float len = d.magnitude;
            Vector3 at = from;
            if (!Nearest(at, Step, out float y)) { hit.position = at; return true; }
            at.y = y;
            int n = Mathf.Max(1, Mathf.FloorToInt(len / 0.25f) + 1);
            for (int i = 1; i <= n; i++)
            {
                Vector3 next = from + d * (i / (float)n);
                next.y = at.y;
                if (!Nearest(next, Step, out float ny))
                {
                    hit.position = at;
                    hit.normal = -d.normalized;
                    return true;
                }
                next.y = ny;
                at = next;
            }
            hit.position = at;
            return false;
        }

        private static bool Straight(Vector3 a, Vector3 b)
        {
            NavMeshQueryFilter f = new NavMeshQueryFilter { areaMask = AllAreas };
            return Nearest(a, Step, out _) && !Raycast(a, b, out NavMeshHit h, f) && Mathf.Abs(h.position.y - b.y) <= Step;
        }

        /// <summary>Straight when the surface holds; otherwise through one added link of the agent type.</summary>
        public static bool CalculatePath(Vector3 from, Vector3 to, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathInvalid;
            path.corners = new Vector3[0];
            if (!Nearest(from, Step, out float sy) || !Nearest(to, 2f, out float ty)) return false;
            Vector3 a = new Vector3(from.x, sy, from.z), b = new Vector3(to.x, ty, to.z);
            if (Straight(a, b))
            {
                path.corners = new[] { a, b };
                path.status = NavMeshPathStatus.PathComplete;
                return true;
            }
            foreach (NavMeshLinkData l in links.Values)
            {
                if (l.agentTypeID != filter.agentTypeID) continue;
                for (int dir = 0; dir < (l.bidirectional ? 2 : 1); dir++)
                {
                    Vector3 s = dir == 0 ? l.startPosition : l.endPosition, e = dir == 0 ? l.endPosition : l.startPosition;
                    if (Straight(a, s) && Straight(e, b))
                    {
                        path.corners = new[] { a, s, e, b };
                        path.status = NavMeshPathStatus.PathComplete;
                        return true;
                    }
                }
            }
            NavMesh.Raycast(a, b, out NavMeshHit stop, filter);
            path.corners = new[] { a, stop.position };
            path.status = NavMeshPathStatus.PathPartial;
            return true;
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = nextLink++;
            links[id] = link;
            return new NavMeshLinkInstance { id = id };
        }

        public static void RemoveLink(NavMeshLinkInstance handle)
        {
            links.Remove(handle.id);
        }

        /// <summary>The links kept now, for a look from outside.</summary>
        public static List<NavMeshLinkData> Links => new List<NavMeshLinkData>(links.Values);
    }
}
