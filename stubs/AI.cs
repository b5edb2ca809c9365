// Stand-in for the game's monster AI (global namespace): BaseAI and MonsterAI with a plain
// vanilla loop that fires the hooks the way the game does. Written from what the plug-in, the
// example and the tests call; it is not the game's AI.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    internal static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly List<BaseAI> instances = new List<BaseAI>();

    protected Character m_character;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 40f, m_hearRange = 12f;
    private bool m_alerted;
    private readonly List<Vector3> m_path = new List<Vector3>();
    private float m_pathTime = -99f;
    private Vector3 m_pathGoal;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        instances.Remove(this);
    }

    internal static List<BaseAI> Instances => instances;

    public virtual bool UpdateAI(float dt) => true;

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public bool IsSleeping() => false;

    /// <summary>Players and tamed creatures stand on one side, the rest on the other.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool sa = a.IsPlayer() || a.IsTamed(), sb = b.IsPlayer() || b.IsTamed();
        return sa != sb;
    }

    public bool CanSeeTarget(Character target)
    {
        Vector3 eye = m_character.m_eye.position;
        return Vector3.Distance(eye, target.GetCenterPoint()) <= m_viewRange
            && !Physics.Linecast(eye, target.GetCenterPoint(), SolidMask);
    }

    public bool CanSenseTarget(Character target)
        => Vector3.Distance(m_character.transform.position, target.transform.position) <= m_hearRange || CanSeeTarget(target);

    /// <summary>The nearest living enemy that can be sensed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bd = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || c.m_aiSkipTarget || !IsEnemy(m_character, c) || !CanSenseTarget(c)) continue;
            float d = Vector3.Distance(c.transform.position, m_character.transform.position);
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Flee(float dt, Vector3 from)
    {
        MoveTo(dt, m_character.transform.position + (m_character.transform.position - from).normalized * 10f, 0f, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MoveAwayAndDespawn(float dt, bool run)
    {
        Flee(dt, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float d = Utils.DistanceXZ(go.transform.position, m_character.transform.position);
        if (d > 3f) MoveTo(dt, go.transform.position, 3f, d > 10f);
        else StopMoving();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        StopMoving();
    }

    /// <summary>There is no water in the stand-in's world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void MoveToWater(float dt, float range)
    {
        StopMoving();
    }

    /// <summary>There is no fire in the stand-in's world, so this never takes over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool AvoidFire(float dt, Character target, bool afraid) => false;

    /// <summary>Circles the point at the given distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        Vector3 from = m_character.transform.position - point;
        from.y = 0f;
        if (from.sqrMagnitude < 0.01f) from = Vector3.forward;
        Vector3 round = Vector3.Cross(Vector3.up, from.normalized);
        Vector3 radial = from.normalized * Mathf.Clamp(distance - from.magnitude, -1f, 1f);
        m_character.SetMoveDir((round + radial).normalized * 0.5f);
        m_character.SetRun(run);
    }

    /// <summary>Walks the navmesh path toward the point; true once within dist.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = m_character.transform.position;
        if (Utils.DistanceXZ(pos, point) <= dist) { StopMoving(); return true; }
        if (m_character.IsFlying())
        {
            m_character.SetMoveDir((point - pos).normalized);
            m_character.SetRun(run);
            return false;
        }
        if (Time.time - m_pathTime > 0.5f || Utils.DistanceXZ(point, m_pathGoal) > 1f)
        {
            m_pathTime = Time.time;
            m_pathGoal = point;
            if (!Pathfinding.instance.GetPath(pos, point, m_path, m_pathAgentType)) m_path.Clear();
        }
        while (m_path.Count > 0 && Utils.DistanceXZ(m_path[0], pos) < 0.5f) m_path.RemoveAt(0);
        Vector3 next = m_path.Count > 0 ? m_path[0] : point;
        Vector3 d = next - pos;
        d.y = 0f;
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        m_character.SetLookDir(d.normalized);
        return false;
    }

    protected void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 d = point - m_character.m_eye.position;
        if (d.sqrMagnitude > 0.0001f) m_character.SetLookDir(d.normalized);
    }
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private float m_timeSinceSensedTargetCreature;
    private float m_updateTargetTimer;
    private float m_updateWeaponTimer;
    private GameObject m_follow;
    public float m_minAttackInterval;
    public EffectList m_alertedEffects = new EffectList();

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }

    /// <summary>The target on its timer, sensing, then either following or idling, or choosing
    /// a weapon, closing in or circling, and attacking when in range and ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return false;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character found = FindEnemy();
            if (found != null) m_targetCreature = found;
        }
        if (m_targetCreature == null || m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature != null)
        {
            if (CanSenseTarget(m_targetCreature))
            {
                m_timeSinceSensedTargetCreature = 0f;
                SetAlerted(true);
            }
            else m_timeSinceSensedTargetCreature += dt;
        }
        if (m_targetCreature == null)
        {
            if (m_follow != null) Follow(m_follow, dt);
            else IdleMovement(dt);
            return true;
        }

        Humanoid h = m_character as Humanoid;
        ItemDrop.ItemData weapon = h != null ? SelectBestAttack(h, dt) : null;
        if (weapon == null)
        {
            IdleMovement(dt);
            return true;
        }
        Vector3 tp = m_targetCreature.transform.position;
        float dist = Utils.DistanceXZ(tp, m_character.transform.position) - m_targetCreature.GetRadius();
        bool inRange = dist < weapon.m_shared.m_aiAttackRange && dist >= weapon.m_shared.m_aiAttackRangeMin
            && Mathf.Abs(tp.y - m_character.transform.position.y) < 2f && CanSeeTarget(m_targetCreature);
        if (!inRange)
        {
            MoveTo(dt, tp, 0f, true);
            return true;
        }
        bool ready = Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval
            && m_character.GetTimeSinceLastAttack() >= m_minAttackInterval;
        LookAt(m_targetCreature.GetTopPoint());
        Vector3 fwd = m_character.transform.forward, to = tp - m_character.transform.position;
        fwd.y = 0f;
        to.y = 0f;
        if (ready && !m_character.InAttack() && Vector3.Angle(fwd, to) < 30f)
        {
            StopMoving();
            DoAttack(m_targetCreature, false);
        }
        else RandomMovementArroundPoint(dt, tp, dist + m_targetCreature.GetRadius(), false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData SelectBestAttack(Humanoid h, float dt)
    {
        m_updateWeaponTimer -= dt;
        // No weapon changes in the middle of an attack.
        if (!h.InAttack() && (m_updateWeaponTimer <= 0f || h.GetCurrentWeapon() == null))
        {
            m_updateWeaponTimer = 1f;
            h.EquipBestWeapon(m_targetCreature);
        }
        return h.GetCurrentWeapon();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DoAttack(Character target, bool isFriend)
    {
        Humanoid h = m_character as Humanoid;
        return h != null && h.StartAttack(target, false);
    }

    /// <summary>A hit alerts the monster and makes an unoccupied one turn on the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
        if (m_targetCreature == null && attacker != null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }
}
