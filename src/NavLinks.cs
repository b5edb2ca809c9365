/*
 * Keeps short off-mesh NavMesh links laid along configured bridge and beam pieces near the local
 * player. Tick runs at most every 5 seconds. It turns each matching piece into a flat top-surface
 * span with Candidate. It then joins near-parallel, same-height, touching spans into runs with a
 * union-find over Seg.Root and takes the farthest pair of run endpoints as the run's span. Each
 * run is keyed by a hash of its sorted piece IDs; byRun, doneAgents and Beams persist under that
 * key between scans. Each run gets at most one bidirectional link per agent type, and a run
 * missing from a later scan loses all its links.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Instinct
{
    /// <summary>
    /// Short NavMesh links along configured walkable pieces (bridges, beams). Co-linear spans of
    /// neighbouring pieces are chained into runs, and each run gets one off-mesh link per agent type.
    /// </summary>
    internal static class NavLinks
    {
        /// <summary>
        /// Time.time at which the next scan may run; pushed 5 seconds ahead only after the
        /// early-outs pass and at least one agent type is in use.
        /// </summary>
        private static float next;
        /// <summary>
        /// Live links per run key; an entry persists across scans and is dropped only when a scan
        /// no longer produces its key.
        /// </summary>
        private static readonly Dictionary<int, List<Link>> byRun = new Dictionary<int, List<Link>>();
        /// <summary>
        /// Agent type IDs already attempted for each run key, whether or not a link came of it, so
        /// each run is tried once per agent while its key stays the same.
        /// </summary>
        private static readonly Dictionary<int, HashSet<int>> doneAgents = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Reused buffer for the pieces found around the player, cleared before each scan.
        /// </summary>
        private static readonly List<Piece> tmp = new List<Piece>();
        /// <summary>
        /// Number of links currently on the navmesh: raised per valid AddLink, lowered per
        /// RemoveLink.
        /// </summary>
        public static int Count;

        /// <summary>
        /// Span endpoints per run key for runs at least 3 units long or that got a link; removed
        /// together with the run's links.
        /// </summary>
        public static readonly Dictionary<int, Beam> Beams = new Dictionary<int, Beam>();
        /// <summary>
        /// Instance IDs of pieces in runs of at least 3 units, rebuilt from empty on every scan.
        /// </summary>
        public static readonly HashSet<int> BeamPieces = new HashSet<int>();
        public struct Beam
        {
            public Vector3 A, B;
        }

        private class Link
        {
            public NavMeshLinkInstance Inst;
            public int Agent;
        }

        private class Seg
        {
            public int Id;
            public Vector3 A;
            public Vector3 B;
            /// <summary>
            /// Union-find parent index into the scan's segment list; a segment whose Root equals
            /// its own index is a run root.
            /// </summary>
            public int Root;
        }

        // ------------------------------------------------------------------ candidates

        public static bool Candidate(Piece p, out Vector3 a, out Vector3 b)
        {
            // A piece qualifies when its prefab name contains any comma-separated BridgePieces
            // entry, ignoring case; blank entries are skipped. The first usable box collider gives
            // the span, otherwise mesh bounds are tried.
            a = b = Vector3.zero;
            string prefab = Utils.GetPrefabName(p.gameObject);
            bool nav = false;
            foreach (string seg in Plugin.BridgePieces.Value.Split(','))
            {
                string s = seg.Trim();
                if (s.Length > 0 &&
                    prefab.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    nav = true;
                    break;
                }
            }
            if (!nav) return false;

            // Slab-shaped span the AI should walk across: the floor beam / fence rail itself
            foreach (BoxCollider box in p.GetComponentsInChildren<BoxCollider>())
            {
                if (box == null || box.isTrigger || !box.enabled) continue;
                Transform t = box.transform;
                Vector3 s = Vector3.Scale(box.size, t.lossyScale);
                // The longer horizontal side picks the axis: right when scaled x is at least z,
                // else forward.
                Vector3 axisW = s.x >= s.z ? t.right : t.forward;
                float longSide = Mathf.Max(s.x, s.z), shortSide = Mathf.Min(s.x, s.z);
                // Rejects an axis tilted more than 30 degrees (y component above 0.5), then
                // anything shorter than 2 or wider than 1.2; size (4, 0.2, 0.5) at unit scale
                // passes with long side 4.
                if (Mathf.Abs(axisW.y) > 0.5f) continue;
                if (longSide < 2f || shortSide > 1.2f) continue;

                Vector3 c = t.TransformPoint(box.center);
                Vector3 axis = axisW;
                axis.y = 0f;
                axis.Normalize();
                // Ends sit half the long side either way of the centre on the top face; for that
                // example, 2 units out each side and 0.1 above the centre.
                float topY = c.y + Mathf.Abs(s.y) * 0.5f;
                a = c - axis * longSide * 0.5f;
                a.y = topY;
                b = c + axis * longSide * 0.5f;
                b.y = topY;
                return true;
            }

            // Meshed plank pieces: the widest pair of mesh bound corners is the span,
            // centred across the plank and lifted to its top.
            List<Vector3> pts = new List<Vector3>();
            float topMax = float.MinValue;
            foreach (MeshRenderer mr in p.GetComponentsInChildren<MeshRenderer>())
            {
                if (mr == null || !mr.enabled) continue;
                Bounds lb = mr.localBounds;
                // Bits 0, 1 and 2 of k choose the sign on x, y and z, giving all 8 corners of each
                // renderer's local bounds in world space.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3(
                        (k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    Vector3 w = mr.transform.TransformPoint(corner);
                    pts.Add(w);
                    if (w.y > topMax) topMax = w.y;
                }
            }
            if (pts.Count < 2) return false;

            // widest XZ pair = the span
            float span = 0f;
            // Brute force over all corner pairs; the farthest pair in XZ becomes the span and must
            // reach 2 units.
            for (int i = 0; i < pts.Count; i++)
            for (int j = i + 1; j < pts.Count; j++)
            {
                float d = Utils.DistanceXZ(pts[i], pts[j]);
                if (d > span) { span = d; a = pts[i]; b = pts[j]; }
            }
            if (span < 2f) return false;
            Vector3 S = b - a;
            S.y = 0f;
            S.Normalize();
            // P is the horizontal perpendicular of the span, so a dot product with P measures
            // position across the plank.
            Vector3 P = Vector3.Cross(Vector3.up, S);
            float pMin = float.MaxValue, pMax = float.MinValue;
            foreach (Vector3 w in pts)
            {
                float d = Vector3.Dot(w, P);
                if (d < pMin) pMin = d;
                if (d > pMax) pMax = d;
            }
            if (pMax - pMin > 1.2f) return false;                 // wider than a plank
            float pm = (pMin + pMax) * 0.5f;
            // Each end slides along P to the middle of the across-plank range, then rises to the
            // highest corner.
            a = a + P * (pm - Vector3.Dot(a, P));
            a.y = topMax;
            b = b + P * (pm - Vector3.Dot(b, P));
            b.y = topMax;
            return true;
        }

        // ------------------------------------------------------------------ scanning

        private static float PathLen(NavMeshPath path)
        {
            // Sums the straight legs between path corners; fewer than two corners gives 0.
            float d = 0f;
            Vector3[] c = path.corners;
            for (int i = 1; i < c.Length; i++)
                d += Vector3.Distance(c[i - 1], c[i]);
            return d;
        }

        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            // Horizontal distance from p to segment ab: the projection is clamped to 0..1, and a
            // segment under 0.0001 squared length counts as point a.
            Vector3 ab = b - a;
            Vector3 ap = p - a;
            ab.y = 0f;
            ap.y = 0f;
            float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
            return (ap - ab * t).magnitude;
        }

        private static int Find(List<Seg> segs, int i)
        {
            // Path halving: each visited node is pointed at its grandparent on the way up,
            // shortening later lookups.
            while (segs[i].Root != i)
            {
                segs[i].Root = segs[segs[i].Root].Root;
                i = segs[i].Root;
            }
            return i;
        }

        public static void Tick()
        {
            if (!Plugin.Active || !Plugin.Bridges.Value || Time.time < next ||
                Player.m_localPlayer == null || Pathfinding.instance == null)
                return;

            HashSet<Pathfinding.AgentType> agents = Brain.AgentTypesInUse();
            if (agents.Count == 0) return;
            next = Time.time + 5f;

            tmp.Clear();
            // Only pieces within 60 units of the local player count, so runs out of that range are
            // treated as gone and lose their links.
            Piece.GetAllPiecesInRadius(Player.m_localPlayer.transform.position, 60f, tmp);

            // 1) collect candidate spans
            List<Seg> segs = new List<Seg>();
            foreach (Piece p in tmp)
            {
                if (p == null) continue;
                if (!Candidate(p, out Vector3 a, out Vector3 b)) continue;
                // Root starts at the segment's own index, which is its position once added.
                segs.Add(new Seg { Id = p.GetInstanceID(), A = a, B = b, Root = segs.Count });
            }

            // 2) chain co-linear, coplanar, overlapping segments (walls made of pieces, fences)
            for (int i = 0; i < segs.Count; i++)
            for (int j = i + 1; j < segs.Count; j++)
            {
                Vector3 da = segs[i].B - segs[i].A;
                Vector3 db = segs[j].B - segs[j].A;
                da.y = 0f;
                db.y = 0f;
                // Chaining needs directions within about 18 degrees in either orientation
                // (absolute cosine at least 0.95), start heights within 0.3, and some endpoint
                // within 0.7 of the other segment horizontally.
                if (Mathf.Abs(Vector3.Dot(da.normalized, db.normalized)) < 0.95f) continue;
                if (Mathf.Abs(segs[i].A.y - segs[j].A.y) > 0.3f) continue;
                bool na = SegDist(segs[i].A, segs[j].A, segs[j].B) < 0.7f ||
                          SegDist(segs[i].B, segs[j].A, segs[j].B) < 0.7f ||
                          SegDist(segs[j].A, segs[i].A, segs[i].B) < 0.7f ||
                          SegDist(segs[j].B, segs[i].A, segs[i].B) < 0.7f;
                if (!na) continue;
                int ri = Find(segs, i), rj = Find(segs, j);
                // Merges by hanging j's root under i's root.
                if (ri != rj) segs[rj].Root = ri;
            }

            // 3) one link per chained run
            Dictionary<int, List<Seg>> runs = new Dictionary<int, List<Seg>>();
            for (int i = 0; i < segs.Count; i++)
            {
                int r = Find(segs, i);
                if (!runs.TryGetValue(r, out List<Seg> list))
                {
                    list = new List<Seg>();
                    runs[r] = list;
                }
                list.Add(segs[i]);
            }

            HashSet<int> seen = new HashSet<int>();
            BeamPieces.Clear();
            foreach (List<Seg> run in runs.Values)
            {
                List<Vector3> ends = new List<Vector3>();
                // The key starts at 17 and folds in sorted IDs as key*31+id with int wrap-around,
                // so the same piece set gives the same key each scan; IDs 5 and 9 give 17*31+5 =
                // 532, then 532*31+9 = 16501.
                int key = 17;
                List<int> ids = new List<int>();
                foreach (Seg s in run)
                {
                    ends.Add(s.A);
                    ends.Add(s.B);
                    ids.Add(s.Id);
                }
                ids.Sort();
                foreach (int id in ids) key = key * 31 + id;

                // Every run holds at least one segment, so ends has at least two points.
                Vector3 bestA = ends[0], bestB = ends[1];
                float span = -1f;
                for (int i = 0; i < ends.Count; i++)
                for (int j = i + 1; j < ends.Count; j++)
                {
                    float d = Utils.DistanceXZ(ends[i], ends[j]);
                    if (d > span)
                    {
                        span = d;
                        bestA = ends[i];
                        bestB = ends[j];
                    }
                }
                seen.Add(key);

                if (span >= 3f)
                {
                    Beams[key] = new Beam { A = bestA, B = bestB };
                    foreach (Seg s in run)
                        BeamPieces.Add(s.Id);
                }

                if (!byRun.TryGetValue(key, out List<Link> links))
                {
                    links = new List<Link>();
                    byRun[key] = links;
                    doneAgents[key] = new HashSet<int>();
                }

                Vector3 along = bestB - bestA;
                along.y = 0f;
                along.Normalize();
                foreach (Pathfinding.AgentType at in agents)
                {
                    int agent = Brain.AgentIdOf(at);
                    // The agent is marked done before sampling and the tail rule, so a failed
                    // attempt is not repeated while the run keeps its key.
                    if (agent < 0 || !doneAgents[key].Add(agent)) continue;

                    NavMeshQueryFilter f = new NavMeshQueryFilter { agentTypeID = agent, areaMask = NavMesh.AllAreas };
                    const float off = 0.8f;
                    // Samples the navmesh 0.8 units beyond each end, within 2 units, so the link
                    // joins ground just off the span.
                    bool ga = NavMesh.SamplePosition(bestA - along * off, out NavMeshHit ha, 2f, f);
                    bool gb = NavMesh.SamplePosition(bestB + along * off, out NavMeshHit hb, 2f, f);
                    if (!ga || !gb) continue;

                    // tail rule: don't bridge gaps the navmesh already walks around
                    NavMeshPath direct = new NavMeshPath();
                    // Tail rule: a complete path shorter than 1.6 times the straight distance
                    // skips the link; ends 10 apart with a 14-unit path are skipped, with a
                    // 20-unit path they are linked.
                    float tailSpan = Vector3.Distance(ha.position, hb.position);
                    if (NavMesh.CalculatePath(ha.position, hb.position, f, direct) &&
                        direct.status == NavMeshPathStatus.PathComplete &&
                        PathLen(direct) < tailSpan * 1.6f)
                        continue;

                    // Width 0 makes a single-line link; a negative cost modifier leaves the area
                    // cost in effect.
                    NavMeshLinkInstance li = NavMesh.AddLink(new NavMeshLinkData
                    {
                        startPosition = ha.position,
                        endPosition = hb.position,
                        width = 0f,
                        costModifier = -1f,
                        bidirectional = true,
                        area = 0,
                        agentTypeID = agent
                    });
                    if (li.valid)
                    {
                        links.Add(new Link { Inst = li, Agent = agent });
                        Count++;
                        // Also records linked runs shorter than 3 units.
                        Beams[key] = new Beam { A = bestA, B = bestB };
                    }
                }
            }

            // pieces torn down / out of range: drop their links
            List<int> gone = null;
            // Keys are gathered first because byRun cannot change while it is being enumerated.
            foreach (int key in byRun.Keys)
                if (!seen.Contains(key)) (gone ?? (gone = new List<int>())).Add(key);
            if (gone != null)
                foreach (int key in gone)
                {
                    foreach (Link l in byRun[key])
                    {
                        NavMesh.RemoveLink(l.Inst);
                        Count--;
                    }
                    byRun.Remove(key);
                    doneAgents.Remove(key);
                    Beams.Remove(key);
                }
        }
    }
}
