// Stand-in for the game's world (global namespace): the ground (ZoneSystem), the navmesh builder
// and path queries (Pathfinding), build pieces, the network view, small helpers (Utils) and the
// cut-scene switch. Written from what the plug-in, the example and the tests call; it is not the
// game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Flat terrain at a settable height plus the tops of solid box colliders.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight;

    private void Awake() { instance = this; }

    /// <summary>The highest surface over the point that is not above it by more than the margin.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int margin = 1000)
    {
        height = m_groundHeight;
        foreach (BoxCollider b in Physics.Boxes(BaseAI.SolidMask))
            if (b.TopAt(p, out float top) && top <= p.y + margin && top > height)
                height = top;
        return true;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, Wolf }

    private class AgentSettings
    {
        public NavMeshBuildSettings m_build;
    }

    public static Pathfinding instance;
    /// <summary>Set when pieces change; the next host step builds the navmesh again.</summary>
    public bool m_dirty = true;
    private readonly Dictionary<AgentType, AgentSettings> settings = new Dictionary<AgentType, AgentSettings>();

    private void Awake() { instance = this; }

    private AgentSettings GetSettings(AgentType agent)
    {
        if (!settings.TryGetValue(agent, out AgentSettings s))
            settings[agent] = s = new AgentSettings { m_build = new NavMeshBuildSettings { agentTypeID = (int)agent + 1 } };
        return s;
    }

    public void UpdateNavmesh()
    {
        if (m_dirty) BuildTile();
    }

    /// <summary>Collects the sources of the whole world and makes the navmesh from them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildTile()
    {
        m_dirty = false;
        List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
        NavMeshBuilder.CollectSources(new Bounds(Vector3.zero, Vector3.one * 100000f), BaseAI.SolidMask,
            NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), sources);
        NavMesh.Build(ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : 0f, sources);
    }

    private static NavMeshQueryFilter Filter(AgentType agent)
        => new NavMeshQueryFilter { agentTypeID = (int)agent + 1, areaMask = NavMesh.AllAreas };

    /// <summary>The path's corners after the start; a partial path counts unless a full one is required.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agent, bool full = false, bool tidy = true, bool partial = false)
    {
        path.Clear();
        NavMeshPath p = new NavMeshPath();
        if (!NavMesh.CalculatePath(from, to, Filter(agent), p)) return false;
        if (p.status != NavMeshPathStatus.PathComplete && full) return false;
        for (int i = 1; i < p.corners.Length; i++) path.Add(p.corners[i]);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agent)
    {
        NavMeshPath p = new NavMeshPath();
        return NavMesh.CalculatePath(from, to, Filter(agent), p) && p.status == NavMeshPathStatus.PathComplete;
    }
}

/// <summary>A built piece; adding or removing one makes the navmesh be built again.</summary>
public class Piece : MonoBehaviour
{
    private static readonly List<Piece> pieces = new List<Piece>();

    private void Awake()
    {
        pieces.Add(this);
        if (Pathfinding.instance != null) Pathfinding.instance.m_dirty = true;
    }

    private void OnDestroy()
    {
        pieces.Remove(this);
        if (Pathfinding.instance != null) Pathfinding.instance.m_dirty = true;
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> result)
    {
        foreach (Piece piece in pieces)
            if (Vector3.Distance(piece.transform.position, p) < radius) result.Add(piece);
    }
}

/// <summary>In the stand-in this process owns every object.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_owner = true;
    public bool IsOwner() => m_owner;
}

public static class Utils
{
    /// <summary>The object's name without the engine's "(Clone)" tail.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf('(');
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The first descendant with that name, depth first.</summary>
    public static Transform FindChild(Transform t, string name)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            if (c.name == name) return c;
            Transform deeper = FindChild(c, name);
            if (deeper != null) return deeper;
        }
        return null;
    }
}

public static class CinematicsManager
{
    public static bool IsPlaying() => false;
}
