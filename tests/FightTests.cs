using System.Collections.Generic;
using System.Linq;
using Instinct;
using UnityEngine;
using Xunit;

/// <summary>Job 3: group melee with turn-taking, through the plug-in and the host step.</summary>
public class FightTests : World
{
    private readonly Player player;

    public FightTests() { player = Host.AddPlayer(At(0, 0)); }

    private List<MonsterAI> Ring(int n, float radius, string prefab = "Goblin")
    {
        List<MonsterAI> list = new List<MonsterAI>();
        for (int i = 0; i < n; i++)
        {
            float a = i * 360f / n * Mathf.Deg2Rad;
            list.Add(Host.AddMonster(prefab, new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius, Host.Melee("Club", damage: 0.1f)));
        }
        return list;
    }

    private int Tokens() => Director.Fights.TryGetValue(player, out Director.Fight f) ? f.Members.Count(m => m.Token) : 0;

    /// <summary>Records the first moment each monster starts an attack.</summary>
    private static Dictionary<MonsterAI, float> FirstAttacks(IEnumerable<MonsterAI> monsters, float seconds, System.Action each = null)
    {
        Dictionary<MonsterAI, float> first = new Dictionary<MonsterAI, float>();
        Host.Run(seconds, 0.05f, () =>
        {
            foreach (MonsterAI m in monsters)
                if (m != null && !first.ContainsKey(m) && m.GetComponent<Humanoid>().InAttack()) first[m] = Time.time;
            each?.Invoke();
        });
        return first;
    }

    [Fact]
    public void FourMonstersTakeTurnsOnTheirSlots()
    {
        // Bubble, hit-now and patience hand out tokens past the limit on purpose; they have tests of their own.
        Plugin.Bubble = new Plugin.Fixed<bool>(false);
        Plugin.HitNow = new Plugin.Fixed<bool>(false);
        Plugin.Patience = new Plugin.Fixed<float>(0f);
        List<MonsterAI> monsters = Ring(4, 14f);
        int most = 0;
        Dictionary<MonsterAI, bool> was = monsters.ToDictionary(m => m, m => false);
        Dictionary<MonsterAI, float> off = monsters.ToDictionary(m => m, m => 0f);
        Dictionary<MonsterAI, int> waits = monsters.ToDictionary(m => m, m => 0);
        Dictionary<MonsterAI, float> first = FirstAttacks(monsters, 20f, () =>
        {
            most = Mathf.Max(most, Tokens());
            foreach (MonsterAI m in monsters)
            {
                Director.Member me = MemberOf(player, m);
                bool now = m.GetComponent<Humanoid>().InAttack();
                // Only a token holder starts a swing.
                if (now && !was[m]) Assert.True(me != null && me.Token);
                was[m] = now;
                Vector3 p = m.transform.position;
                foreach (MonsterAI o in monsters)
                    if (o != m) Assert.True(Utils.DistanceXZ(p, o.transform.position) > 0.9f);
                // Waiting for a first turn, before any swing of its own moved it.
                if (me == null || me.Token || !me.HasSlot || me.AttackedAt > 0f || !new[] { "wait", "circle", "audience" }.Contains(Brain.States[m].Mode)) continue;
                off[m] += Mathf.Abs(Mathf.DeltaAngle(Brain.AngleAround(player.transform.position, p), me.Slot));
                waits[m]++;
            }
        });

        Assert.Equal(2, most);
        Assert.Equal(4, first.Count);
        // The waiting ones stay by their own slots; the slots are spread round the player.
        Assert.True(waits.Values.Count(n => n > 20) >= 2);
        foreach (MonsterAI m in monsters)
            if (waits[m] > 0) Assert.True(off[m] / waits[m] < 15f);
        List<float> slots = monsters.Select(m => MemberOf(player, m).Slot).ToList();
        for (int i = 0; i < 4; i++)
            for (int j = i + 1; j < 4; j++)
                Assert.True(Mathf.Abs(Mathf.DeltaAngle(slots[i], slots[j])) > 60f);
    }

    [Fact]
    public void SwingsLandOffBeat()
    {
        List<MonsterAI> two = new List<MonsterAI>
        {
            Host.AddMonster("Goblin", At(0, 4f), Host.Melee("Club", damage: 0.1f)),
            Host.AddMonster("Goblin", At(0, -4f), Host.Melee("Club", damage: 0.1f)),
        };
        Dictionary<MonsterAI, float> first = FirstAttacks(two, 4f);
        Assert.Equal(2, first.Count);
        // Same windup, so their impacts are as far apart as their starts.
        Assert.True(Mathf.Abs(first[two[0]] - first[two[1]]) >= Plugin.Stagger.Value - 0.05f);
    }

    [Fact]
    public void WaitingTooLongEarnsACharge()
    {
        Plugin.Bubble = new Plugin.Fixed<bool>(false);
        Plugin.HitNow = new Plugin.Fixed<bool>(false);
        List<MonsterAI> monsters = Ring(3, 6f);
        // One swing each, then a long wait for the weapon: the holders keep their tokens idle.
        foreach (MonsterAI m in monsters) m.GetComponent<Humanoid>().GetCurrentWeapon().m_shared.m_aiAttackInterval = 60f;
        bool charged = false;
        int atCharge = 0;
        Host.Run(15f, 0.05f, () =>
        {
            if (charged) return;
            Director.Member c = monsters.Select(m => MemberOf(player, m)).FirstOrDefault(m => m != null && m.Token && m.Charging);
            if (c != null) { charged = true; atCharge = Tokens(); }
        });
        Assert.True(charged);
        Assert.Equal(3, atCharge);
    }

    [Fact]
    public void AFallenAllyShakesTheFightAndIsPruned()
    {
        List<MonsterAI> monsters = Ring(3, 6f);
        Host.Run(2f);
        Assert.False(Director.Shaken(player));
        monsters[0].GetComponent<Character>().Damage(1000f, player);
        Host.Run(0.3f);
        Assert.True(Director.Shaken(player));
        Assert.Equal(2, Director.Fights[player].Members.Count);
        Host.Run(Plugin.AllyDown.Value);
        Assert.False(Director.Shaken(player));
    }

    [Fact]
    public void ASilentMemberIsPrunedWithoutShock()
    {
        List<MonsterAI> monsters = Ring(3, 6f);
        Host.Run(2f);
        // A tamed monster is no longer the plug-in's to steer, so it stops reporting.
        Character quiet = monsters[0].GetComponent<Character>();
        quiet.m_tamed = true;
        Host.Run(1.5f);
        Assert.Null(MemberOf(player, monsters[0]));
        quiet.Damage(1000f, player);
        Host.Run(0.3f);
        Assert.False(Director.Shaken(player));
    }
}
