using Instinct;
using UnityEngine;
using Xunit;

/// <summary>Job 5: steady targets chosen by threat.</summary>
public class TargetTests : World
{
    private static Character Root(MonsterAI ai)
    {
        Character c = ai.GetComponent<Character>();
        c.m_walkSpeed = c.m_runSpeed = 0f;
        return c;
    }

    /// <summary>Steps until the monster's target is the character, and gives the time it got it.</summary>
    private static float Until(MonsterAI ai, Character target, float seconds)
    {
        float at = -1f;
        Host.Run(seconds, 0.05f, () => { if (at < 0f && Acc.Target(ai) == target) at = Time.time; });
        return at;
    }

    [Fact]
    public void ANearerPlayerWinsOnlyAfterTheHoldAndDwell()
    {
        Player a = Host.AddPlayer(At(0, 10));
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 0), Host.Melee("Club"));
        Root(ai);
        float held = Until(ai, a, 1f);
        Assert.True(held > 0f);
        Host.Run(0.5f);
        Player b = Host.AddPlayer(At(0, -2));
        float added = Time.time;
        float switched = Until(ai, b, 8f);
        Assert.True(switched > 0f);
        Assert.True(switched - held >= 3f);
        Assert.True(switched - added >= 0.75f);
    }

    [Fact]
    public void ASmallLeadDoesNotSwitch()
    {
        Player a = Host.AddPlayer(At(0, 6));
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 0), Host.Melee("Club"));
        Root(ai);
        Assert.True(Until(ai, a, 1f) > 0f);
        // Nearer, so the game's own search picks it, but not by the margin.
        Host.AddPlayer(At(0, -5.5f));
        Host.Run(8f);
        Assert.Equal(a, Acc.Target(ai));
    }

    [Fact]
    public void AHitSwitchesAtOnceAndItsMemoryFades()
    {
        Player near = Host.AddPlayer(At(0, 4));
        Player far = Host.AddPlayer(At(0, -8));
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 0), Host.Melee("Club"));
        Character me = Root(ai);
        Assert.True(Until(ai, near, 1f) > 0f);
        Host.Run(0.5f);
        me.Damage(30f, far);
        float hit = Time.time;
        Assert.InRange(Until(ai, far, 1f) - hit, 0f, 0.3f);
        // 30 % of its health counts 18, halving every 8 s: the nearer one wins back after about 41 s.
        Assert.True(Until(ai, near, 30f) < 0f);
        Assert.True(Until(ai, near, 20f) > 0f);
    }

    [Fact]
    public void BossesKeepTheGamesChoice()
    {
        MonsterAI ai = Host.AddMonster("Chief", At(0, 0), Host.Melee("Club"));
        Root(ai).m_boss = true;
        Player first = Host.AddPlayer(At(0, 10));
        float held = Until(ai, first, 1f);
        Assert.True(held > 0f);
        Player second = Host.AddPlayer(At(0, -2));
        // The game's own search takes the nearest on its 2 s timer, long before a 3 s hold.
        Assert.InRange(Until(ai, second, 3f) - held, 0f, 2.1f);
    }
}
