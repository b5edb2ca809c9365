// Stand-in for the game's frame loop and its spawning: one host step, shared by the example and
// the tests, that advances time, runs every live MonoBehaviour's Update, every MonsterAI's
// UpdateAI, the attacks in hand, moves the bodies and reports the bodies that touch, as the
// engine and the game would; and a few calls that build a small world. It is not the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class Host
{
    private const float Step = 0.6f;
    private static readonly Dictionary<Type, MethodInfo> updates = new Dictionary<Type, MethodInfo>();
    /// <summary>The host's clock, counted exactly; Time.time is handed its value each frame.</summary>
    private static double clock;

    /// <summary>Clears the world and makes a new one with flat ground at the given height. Each
    /// world starts at 100 s, so it runs the same whatever ran before it.</summary>
    public static void Reset(float groundHeight = 0f, int seed = 1)
    {
        clock = 100.0;
        Time.time = (float)clock;
        foreach (GameObject g in GameObject.All.ToArray())
            if (g.transform.parent == null) UnityEngine.Object.Destroy(g);
        UnityEngine.AI.NavMesh.Clear();
        UnityEngine.Random.InitState(seed);
        Player.m_localPlayer = null;
        ZNet.instance = null;
        ZRoutedRpc.instance = null;
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>().m_groundHeight = groundHeight;
        new GameObject("Pathfinding").AddComponent<Pathfinding>();
    }

    public static Player AddPlayer(Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        go.layer = LayerMask.NameToLayer("character");
        Player p = go.AddComponent<Player>();
        if (Player.m_localPlayer == null) Player.m_localPlayer = p;
        return p;
    }

    /// <summary>A humanoid monster of the prefab facing the world's centre, carrying the weapons, the first in hand.</summary>
    public static MonsterAI AddMonster(string prefab, Vector3 position, params ItemDrop.ItemData[] weapons)
    {
        GameObject go = new GameObject(prefab + "(Clone)");
        go.transform.position = position;
        if (Utils.DistanceXZ(position, Vector3.zero) > 0.01f) go.transform.rotation = Quaternion.LookRotation(new Vector3(-position.x, 0f, -position.z));
        go.layer = LayerMask.NameToLayer("character");
        Humanoid h = go.AddComponent<Humanoid>();
        GameObject hand = new GameObject("RightHand");
        hand.transform.parent = h.GetVisual().transform;
        hand.transform.localPosition = new Vector3(0.3f, 1.2f, 0.5f);
        hand.transform.localRotation = Quaternion.identity;
        foreach (ItemDrop.ItemData w in weapons) h.GetInventory().AddItem(w);
        if (weapons.Length > 0) h.EquipItem(weapons[0]);
        return go.AddComponent<MonsterAI>();
    }

    public static ItemDrop.ItemData Melee(string name, float range = 2f, float windup = 0.5f, float damage = 10f)
    {
        ItemDrop.ItemData w = new ItemDrop.ItemData();
        w.m_shared.m_name = name;
        w.m_shared.m_aiAttackRange = range;
        w.m_shared.m_aiAttackInterval = 2f;
        w.m_shared.m_attack = new Attack { m_attackOriginJoint = "RightHand", m_attackRange = range - 0.5f, m_windup = windup, m_duration = windup + 0.5f, m_damage = damage };
        return w;
    }

    public static ItemDrop.ItemData Bow(string name, float range = 20f, float damage = 1f)
    {
        ItemDrop.ItemData w = new ItemDrop.ItemData();
        w.m_shared.m_name = name;
        w.m_shared.m_aiAttackRange = range;
        w.m_shared.m_aiAttackRangeMin = 3f;
        w.m_shared.m_aiAttackInterval = 2f;
        w.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackRange = range, m_windup = 0.4f, m_duration = 0.8f, m_damage = damage };
        return w;
    }

    /// <summary>A solid box in the layer, turned about the vertical; a named piece when piece is set.</summary>
    public static GameObject AddBox(string name, Vector3 center, Vector3 size, float yaw = 0f, string layer = "static_solid", bool piece = false)
    {
        GameObject go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.position = center;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        go.AddComponent<BoxCollider>().size = size;
        if (piece) go.AddComponent<Piece>();
        return go;
    }

    /// <summary>One frame of the game.</summary>
    public static void Tick(float dt)
    {
        Time.deltaTime = dt;
        clock += dt;
        Time.time = (float)clock;
        if (Pathfinding.instance != null) Pathfinding.instance.UpdateNavmesh();
        foreach (GameObject g in GameObject.All.ToArray())
            foreach (Component c in g.Components.ToArray())
                if (c is MonoBehaviour mb && mb.enabled && !mb.destroyed) UpdateOf(mb.GetType())?.Invoke(mb, null);
        foreach (BaseAI ai in BaseAI.Instances.ToArray())
            if (!ai.destroyed) ai.UpdateAI(dt);
        foreach (Character c in Character.GetAllCharacters().ToArray())
            if (c is Humanoid h) h.UpdateAttack();
        List<Character> all = new List<Character>(Character.GetAllCharacters());
        foreach (Character c in all) Move(c, dt, all);
        Touch(all);
    }

    public static void Run(float seconds, float dt = 0.05f, Action afterEach = null)
    {
        int n = Mathf.FloorToInt(seconds / dt + 0.5f);
        for (int i = 0; i < n; i++)
        {
            Tick(dt);
            afterEach?.Invoke();
        }
    }

    private static MethodInfo UpdateOf(Type t)
    {
        if (!updates.TryGetValue(t, out MethodInfo m))
            updates[t] = m = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        return m;
    }

    /// <summary>A box that stands in the body's way at this point, above a step.</summary>
    private static bool Walled(Vector3 p, float y, float height, float step = Step)
    {
        foreach (BoxCollider b in Physics.Boxes(BaseAI.SolidMask))
            if (b.TopAt(p, out float top) && top > y + step && b.bounds.min.y < y + height) return true;
        return false;
    }

    /// <summary>Moves by the move direction at walk or run speed, turns toward the look
    /// direction and keeps the body on what holds it: ground, a box top or another body.</summary>
    private static void Move(Character c, float dt, List<Character> all)
    {
        if (c.destroyed || c.IsDead()) return;
        Rigidbody body = c.GetComponent<Rigidbody>();
        Vector3 pos = c.transform.position;
        Vector3 mv = Vector3.ClampMagnitude(c.MoveDir, 1f);
        if (!c.IsFlying()) mv.y = 0f;
        Vector3 vel = mv * (c.Run ? c.m_runSpeed : c.m_walkSpeed);
        Vector3 next = pos + vel * dt;
        // Blocked moves slide along whichever axis stays free; a flyer may also just climb or sink.
        if (c.IsFlying() && Walled(next, next.y, c.m_height, 0f))
        {
            Vector3 ny = new Vector3(pos.x, next.y, pos.z), nh = new Vector3(next.x, pos.y, next.z);
            next = !Walled(ny, ny.y, c.m_height, 0f) ? ny : !Walled(nh, pos.y, c.m_height, 0f) ? nh : pos;
        }
        else if (!c.IsFlying() && Walled(next, pos.y, c.m_height))
        {
            Vector3 nx = new Vector3(next.x, pos.y, pos.z), nz = new Vector3(pos.x, pos.y, next.z);
            next = !Walled(nx, pos.y, c.m_height) ? nx : !Walled(nz, pos.y, c.m_height) ? nz : pos;
        }
        float fall = body.linearVelocity.y;
        // The body's foot rests on whatever lies under half its radius round the centre.
        float ground = float.MinValue, half = c.m_radius * 0.5f;
        foreach (Vector3 foot in new[] { Vector3.zero, Vector3.right * half, Vector3.left * half, Vector3.forward * half, Vector3.back * half })
        {
            ZoneSystem.instance.GetSolidHeight(next + foot + Vector3.up * Step, out float under, 0);
            ground = Mathf.Max(ground, under);
        }
        if (!c.IsFlying() || next.y < ground)
        {
            // Another body under this one holds it up.
            foreach (Character o in all)
            {
                if (o == c || o.destroyed || o.IsDead()) continue;
                float top = o.transform.position.y + o.m_height;
                if (Utils.DistanceXZ(o.transform.position, next) < (o.m_radius + c.m_radius) * 0.9f && top <= pos.y + 0.3f && top > ground)
                    ground = top;
            }
            if (next.y > ground + 0.01f && !c.IsFlying())
            {
                fall -= 9.81f * dt;
                next.y = Mathf.Max(ground, next.y + fall * dt);
            }
            else
            {
                next.y = ground;
                fall = 0f;
            }
        }
        c.m_onGround = !c.IsFlying() && next.y <= ground + 0.01f;
        Vector3 moved = (next - pos) / dt;
        moved.y = c.IsFlying() ? moved.y : fall;
        body.linearVelocity = moved;
        c.transform.position = next;

        Vector3 look = c.LookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f)
        {
            Vector3 fwd = c.transform.forward;
            fwd.y = 0f;
            float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, want = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            c.transform.rotation = Quaternion.Euler(0f, Mathf.MoveTowardsAngle(yaw, want, c.m_turnSpeed * dt), 0f);
        }
    }

    /// <summary>Bodies that touch are pushed apart on one level, and each is told of the other.</summary>
    private static void Touch(List<Character> all)
    {
        for (int i = 0; i < all.Count; i++)
            for (int j = i + 1; j < all.Count; j++)
            {
                Character a = all[i], b = all[j];
                if (a.destroyed || b.destroyed || a.IsDead() || b.IsDead()) continue;
                Vector3 pa = a.transform.position, pb = b.transform.position;
                float touch = a.m_radius + b.m_radius, d = Utils.DistanceXZ(pa, pb);
                bool level = pa.y < pb.y + b.m_height && pb.y < pa.y + a.m_height;
                float gap = pa.y > pb.y ? pa.y - (pb.y + b.m_height) : pb.y - (pa.y + a.m_height);
                bool stacked = Mathf.Abs(gap) < 0.05f;
                if (d >= touch + 0.02f || !(level || stacked)) continue;
                if (level && d < touch - 0.01f && Mathf.Abs(pa.y - pb.y) < 0.5f)
                {
                    Vector3 away = pa - pb;
                    away.y = 0f;
                    away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.right;
                    float push = (touch - d) * 0.5f;
                    if (!a.IsPlayer() || b.IsPlayer()) a.transform.position = pa + away * push;
                    if (!b.IsPlayer() || a.IsPlayer()) b.transform.position = pb - away * push;
                }
                GameObject.Call(a, "OnCollisionStay", new Collision(b.GetComponent<Rigidbody>()));
                GameObject.Call(b, "OnCollisionStay", new Collision(a.GetComponent<Rigidbody>()));
            }
    }
}
