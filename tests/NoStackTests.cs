using UnityEngine;
using Xunit;

/// <summary>Job 12: bodies don't stack on or push through each other.</summary>
public class NoStackTests : World
{
    [Fact]
    public void ABodyOnTopOfAnotherSlidesOff()
    {
        MonsterAI below = Host.AddMonster("Goblin", At(0, 0), Host.Melee("Club"));
        Character under = below.GetComponent<Character>();
        MonsterAI above = Host.AddMonster("Goblin", new Vector3(0.1f, under.GetHeight(), 0f), Host.Melee("Club"));
        Character top = above.GetComponent<Character>();
        // It can't walk off: the body itself is slid off what it rests on.
        top.m_walkSpeed = top.m_runSpeed = 0f;
        Host.Run(0.1f);
        Assert.True(top.transform.position.y > 1f);
        Host.Run(1.5f);
        Assert.True(top.transform.position.y < 0.05f);
        Assert.True(Utils.DistanceXZ(top.transform.position, under.transform.position) > 0.9f);
    }

    [Fact]
    public void BodiesOnOneLevelSteerApart()
    {
        // Tamed walkers heading for posts on the far sides of each other, nearly head on.
        GameObject east = new GameObject("east"), west = new GameObject("west");
        east.transform.position = At(12, 0);
        west.transform.position = At(-12, 0);
        MonsterAI a = Host.AddMonster("Goblin", At(-4, 0.2f), Host.Melee("Club"));
        MonsterAI b = Host.AddMonster("Goblin", At(4, -0.2f), Host.Melee("Club"));
        a.GetComponent<Character>().m_tamed = b.GetComponent<Character>().m_tamed = true;
        a.SetFollowTarget(east);
        b.SetFollowTarget(west);
        float closest = float.MaxValue, pushing = 0f;
        Host.Run(8f, 0.05f, () =>
        {
            Vector3 ab = b.transform.position - a.transform.position;
            closest = Mathf.Min(closest, ab.magnitude);
            // Touching, neither runs on into the other: straight on would be 5 m/s.
            if (ab.magnitude < 1.02f)
                pushing = Mathf.Max(pushing, Mathf.Max(Vector3.Dot(a.GetComponent<Character>().GetVelocity(), ab.normalized),
                    Vector3.Dot(b.GetComponent<Character>().GetVelocity(), -ab.normalized)));
        });
        Assert.True(closest < 1.25f);
        Assert.True(pushing < 1.5f);
        Assert.True(a.transform.position.x > 6f);
        Assert.True(b.transform.position.x < -6f);
    }
}
