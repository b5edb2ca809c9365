// Stand-in for the game's characters (global namespace): Character, Humanoid and Player, their
// items, inventory, attacks and effects. A plain version written from what the plug-in, the
// example and the tests call, enough for the plug-in's patches to fire the way the game fires
// them; it is not the game's code. Host.cs moves the bodies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters, Boss }

    private static readonly List<Character> characters = new List<Character>();

    public Faction m_faction = Faction.Monsters;
    public bool m_boss, m_tamed, m_flying, m_aiSkipTarget;
    /// <summary>Maximum health; the current health starts there.</summary>
    public float m_health = 100f;
    public float m_walkSpeed = 2f, m_runSpeed = 5f, m_turnSpeed = 360f;
    public float m_radius = 0.5f, m_height = 1.8f;
    public int m_level = 1;
    public Transform m_eye;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir;
    private bool m_run;
    private float m_hp;
    private bool m_dead;
    internal bool m_onGround = true;
    internal float m_lastAttack = -1000f;
    public float m_staggerUntil;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        GameObject eye = new GameObject("Eye");
        eye.transform.parent = transform;
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eye.transform.localRotation = Quaternion.identity;
        m_eye = eye.transform;
        m_hp = m_health;
        characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => characters;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => false;
    public bool IsAttached() => false;
    public bool IsDead() => m_dead;
    public bool IsOnGround() => m_onGround;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public virtual bool IsBlocking() => false;
    public virtual bool InAttack() => false;
    public Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_hp;
    public float GetRadius() => m_radius;
    public float GetHeight() => m_height;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * m_height;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttack;

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetLookDir(Vector3 dir, float turnTime = 0f) { m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir.sqrMagnitude > 0f ? m_lookDir : transform.forward;
    internal Vector3 MoveDir => m_moveDir;
    internal bool Run => m_run;
    internal Vector3 LookDir => m_lookDir;

    /// <summary>A hit: the monster's AI hears of it; at no health the character dies, and a
    /// non-player's object is removed.</summary>
    public void Damage(float damage, Character attacker)
    {
        if (m_dead) return;
        m_hp -= damage;
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai != null) ai.OnDamaged(damage, attacker);
        if (m_hp > 0f) return;
        m_dead = true;
        if (!IsPlayer()) Destroy(gameObject);
    }

    /// <summary>The engine calls this while the body touches another; a body resting on another
    /// character stands on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision collision)
    {
        Rigidbody other = collision.rigidbody;
        if (other != null && other.transform.position.y < transform.position.y - 0.1f) m_onGround = true;
    }
}

public class Humanoid : Character
{
    private Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;
    private Attack m_currentAttack;
    private GameObject m_visual;

    protected override void Awake()
    {
        base.Awake();
        m_visual = new GameObject("Visual");
        m_visual.transform.parent = transform;
        m_visual.transform.localPosition = Vector3.zero;
        m_visual.transform.localRotation = Quaternion.identity;
    }

    public Inventory GetInventory() => m_inventory;
    public GameObject GetVisual() => m_visual;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;

    public bool EquipItem(ItemDrop.ItemData item, bool effects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        m_rightItem = item;
        return true;
    }

    /// <summary>The longest-reaching weapon against a target more than 8 m off, else the nearest-reaching one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBestWeapon(Character enemy)
    {
        bool far = enemy != null && Utils.DistanceXZ(enemy.transform.position, transform.position) > 8f;
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
        {
            if (it.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) continue;
            float r = it.m_shared.m_aiAttackRange;
            if (best == null || (far ? r > best.m_shared.m_aiAttackRange : r < best.m_shared.m_aiAttackRange)) best = it;
        }
        if (best != null) EquipItem(best);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondary)
    {
        ItemDrop.ItemData w = m_rightItem;
        if (InAttack() || w == null) return false;
        m_currentAttack = w.m_shared.m_attack.Begin(this, w, target);
        w.m_lastAttackTime = Time.time;
        m_lastAttack = Time.time;
        return true;
    }

    /// <summary>Runs the attack in hand: it triggers after its windup and ends after its duration.</summary>
    internal void UpdateAttack()
    {
        if (m_currentAttack != null && m_currentAttack.Update()) m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f, m_maxStamina = 100f;
    public bool m_blocking;
    public float m_drawPercentage;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
    }

    public override bool IsPlayer() => true;
    public override bool IsBlocking() => m_blocking;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetAttackDrawPercentage() => m_drawPercentage;
}

public class ItemDrop
{
    public class ItemData
    {
        public enum AiTarget { Enemy }

        public SharedData m_shared = new SharedData();
        public float m_lastAttackTime = -1000f;

        public class SharedData
        {
            public string m_name = "";
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f;
            public Attack m_attack = new Attack();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_items;
    public void AddItem(ItemDrop.ItemData item) { m_items.Add(item); }
}

/// <summary>One swing or shot: the weapon's template is copied for each attack that starts.</summary>
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Area, Projectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 1.5f, m_attackRayWidth = 0.2f, m_attackRayWidthCharExtra;
    public string m_attackOriginJoint = "";
    public float m_windup = 0.5f, m_duration = 1f, m_damage = 10f;

    private Humanoid m_character;
    private Character m_target;
    private float m_start;
    private bool m_triggered;

    internal Attack Begin(Humanoid h, ItemDrop.ItemData weapon, Character target)
    {
        Attack a = (Attack)MemberwiseClone();
        a.m_character = h;
        a.m_target = target;
        a.m_start = Time.time;
        a.m_triggered = false;
        return a;
    }

    /// <returns>True once the attack is over.</returns>
    internal bool Update()
    {
        // Due on the frame nearest its time, whatever the rounding of Time.time.
        float t = Time.time - m_start + Time.deltaTime * 0.5f;
        if (!m_triggered && t >= m_windup)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        return t >= m_duration || m_character == null || m_character.IsDead();
    }

    /// <summary>Melee strikes every enemy within reach in front of the origin; a shot strikes the
    /// target when it is in range with a clear line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        if (m_character == null) return;
        Transform joint = string.IsNullOrEmpty(m_attackOriginJoint) ? null : Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint);
        Vector3 origin = joint != null ? joint.position : m_character.transform.position;
        if (m_attackType == AttackType.Projectile)
        {
            if (m_target != null && !m_target.IsDead() && Vector3.Distance(origin, m_target.transform.position) <= m_attackRange
                && !Physics.Linecast(m_character.GetCenterPoint(), m_target.GetCenterPoint(), BaseAI.SolidMask))
                m_target.Damage(m_damage, m_character);
            return;
        }
        Vector3 fwd = m_character.transform.forward;
        fwd.y = 0f;
        float sweep = m_attackRange + m_attackRayWidth + Mathf.Max(0f, m_attackRayWidthCharExtra);
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 d = c.transform.position - origin;
            if (Mathf.Abs(d.y) > m_character.GetHeight()) continue;
            d.y = 0f;
            if (d.magnitude - c.GetRadius() > sweep) continue;
            if (d.magnitude > c.GetRadius() && Vector3.Angle(fwd, d) > 60f) continue;
            c.Damage(m_damage, m_character);
        }
    }
}

public struct ZDOID
{
}

/// <summary>Effects named in the list are made as objects at the spot.</summary>
public class EffectList
{
    public string[] m_effectPrefabs = new string[0];

    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform parent, float scale, int variant, ZDOID owner)
    {
        GameObject[] made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = new GameObject(m_effectPrefabs[i]);
            made[i].transform.position = position;
            made[i].transform.rotation = rotation;
            if (parent != null) made[i].transform.parent = parent;
        }
        return made;
    }
}
